/*
 * The host example: loads the plugin folder beside this program through the BepInEx stand-in,
 * starts the game and runs one command a line from the file named by the first argument, or from
 * standard input. The config files go to BepInEx/config under the working directory, or to the
 * folder given with --config.
 */
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string configFolder = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            string file = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--config" && i + 1 < args.Length) configFolder = args[++i];
                else file = args[i];
            }

            Game game = new Game(Console.Out);
            game.Load(Game.PluginFolder, configFolder);
            game.Start();
            using TextReader input = file == null ? Console.In : File.OpenText(file);
            for (string line = input.ReadLine(); line != null; line = input.ReadLine())
            {
                game.Run(line);
            }
        }
    }
}
