/* A stand-in for the game client, built as client.bin.exe so the launcher has something to
   start: it appends one line to started.txt in its working folder and exits. */
using System;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        File.AppendAllText("started.txt", DateTime.Now.ToString("o") + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
