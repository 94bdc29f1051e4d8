// The start: stands in for the engine's player. Starts the game at MainScene and reads commands from
// standard input, one a line (see DESIGN.md): show, tap, drag, type, key, wait, platform, quit.
using System;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        PlayerCommands.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            if (!PlayerCommands.Run(line)) break;
        }
    }
}
