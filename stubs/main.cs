// Stand-in for the game client (main.exe), which can't be had here. Built with mcs by stubs/iniciar.sh:
// it appends its working folder and arguments to jugado.txt in its working folder and ends.
using System;
using System.IO;

internal static class Juego
{
    private static void Main(string[] args)
    {
        File.AppendAllText("jugado.txt", Environment.CurrentDirectory + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
