using System;

namespace TheLastFort.Player
{
    public static class Program
    {
        /// <summary>Starts at the main menu and runs one typed command a line until quit or the end of input.</summary>
        public static int Main()
        {
            var host = new Host(Console.Out);
            host.Start();
            string line;
            while (!host.Ended && (line = Console.ReadLine()) != null) host.Execute(line);
            host.Quit();
            return 0;
        }
    }
}
