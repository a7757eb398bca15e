using System;
using System.IO;

namespace Play
{
    /// <summary>play [scene path] [--data DIR]: runs the game from the cover (or the given scene) and reads
    /// commands from standard input, one a line, until quit or the end of input.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = Host.CoverScene;
            string data = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else scene = args[i];
            }
            var host = new Host(data, Console.Out);
            host.Start(scene);
            string line;
            while (!host.QuitRequested && (line = Console.ReadLine()) != null)
            {
                try { host.Run(line); }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is FormatException) { Console.WriteLine("? " + e.Message); }
            }
            return 0;
        }
    }
}
