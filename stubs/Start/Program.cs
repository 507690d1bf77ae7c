// The start: a console stand-in for the game with BepInEx installed. Its one argument is the game
// folder; each line of standard input is one frame, and the end of input ends the game.
using System;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Start <game folder>");
    return 2;
}
var game = Game.Launch(args[0]);
Console.Write(game.Frame(string.Empty));
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    Console.Write(game.Frame(line));
}
return 0;
