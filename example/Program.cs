using System;
using System.IO;

namespace SnowDay.Example
{
    /// <summary>
    /// Starts the stand-in game with Snow Day loaded, then runs each line of standard input in the
    /// game's console (`snowday`, `devcommands`, ...), a second of frames after each; ends with the input.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            string config = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
            Host host = Host.Start(config, System.Console.WriteLine);
            System.Console.WriteLine("Config: " + host.ConfigFile);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                System.Console.WriteLine("> " + line);
                host.Run(line);
                host.Frames(50);
            }
            host.Stop();
        }
    }
}
