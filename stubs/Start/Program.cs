// The start: a console stand-in for the game with BepInEx installed. Its one argument is the game folder.
using System;
using System.IO;
using BepInEx;
using BepInEx.Preloader;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Start <game folder>");
    return 2;
}
Paths.GameRootPath = Path.GetFullPath(args[0]);
Preloader.Run();
return 0;
