namespace SukunaHost
{
    /// <summary>The start: does the loader's and the game's part, then reads commands from
    /// standard input, one a line, and prints the replies.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Session session = Session.Start();
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                System.Console.WriteLine("> " + session.Execute(line));
            }
            return 0;
        }
    }
}
