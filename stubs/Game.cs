// Stand-in for the SyraTra game, which cannot be had here: a tiny program (built with mcs, run by
// Mono) that says it started and where, so that "Jogar" has something to open. site.py packs it.
using System;
using System.IO;

static class Game
{
    static void Main()
    {
        string line = "SyraTra (stand-in) started in " + Environment.CurrentDirectory;
        Console.WriteLine(line);
        File.AppendAllText("started.txt", line + Environment.NewLine);
    }
}
