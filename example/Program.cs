using System;
using System.IO;

// The start: boots the stand-in game in this folder, lets the mod loader create the plug-in, then
// does one player action per line of standard input (see the README).
static class Program
{
    static void Main(string[] args)
    {
        bool server = Array.IndexOf(args, "--server") >= 0;
        Host.Boot(Directory.GetCurrentDirectory(), server, "world", typeof(Guilds.Plugin).Assembly);
        string line;
        while ((line = System.Console.ReadLine()) != null) Host.Do(line);
        Host.CloseWorld();
    }
}
