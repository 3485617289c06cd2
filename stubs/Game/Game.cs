// Stand-in for the game, main.exe, which can't be had here: it only shows that the launcher started it, and
// in which folder, with one line added to jogo-iniciado.txt in its working folder.
using System;
using System.IO;

internal static class Game
{
    private static void Main() { File.AppendAllText("jogo-iniciado.txt", DateTime.Now + " " + Environment.CurrentDirectory + Environment.NewLine); }
}
