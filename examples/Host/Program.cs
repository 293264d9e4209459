using System;

namespace SukunaHost
{
    /// <summary>The start: reads commands from standard input, one a line.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                Console.WriteLine("? " + line);
            }
            return 0;
        }
    }
}
