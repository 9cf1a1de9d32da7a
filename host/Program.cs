using System;
using System.IO;

namespace GallusHost
{
    // Reads the host's commands, one a line, from a script file or standard input, and prints
    // what each did: the plugin's log lines written meanwhile and the answer.
    public static class Program
    {
        public static int Main(string[] args)
        {
            TextWriter output = Console.Out;    // the session takes the console: its lines come back through Run
            using (TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
            using (Session session = new Session())
            {
                foreach (string logLine in session.Log) output.WriteLine(logLine);
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    output.WriteLine("> " + line);
                    output.Write(session.Run(line));
                    if (line == "quit") break;
                }
            }
            return 0;
        }
    }
}
