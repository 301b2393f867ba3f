// Stand-in for the game's executable: `Host server|host|client --root DIR [--name N] [--id ID] [--port P]
// [--connect HOST:PORT] [--no-mod]`, then one command a line on standard input.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Host
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            HostOptions options = HostOptions.Parse(args);
            GameSession session = GameSession.Start(options, line => System.Console.WriteLine(line));
            var commands = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            System.Console.CancelKeyPress += (s, e) => { e.Cancel = true; commands.Add("quit"); };
            while (!session.Ended)
            {
                // Commands run one after another between frames; `wait` keeps the frames going meanwhile.
                if (commands.TryTake(out string command))
                {
                    System.Console.WriteLine("> " + command);
                    if (!session.Command(command)) break;
                }
                else
                {
                    session.FramePaced();
                }
            }
            session.Quit();
            return 0;
        }
    }
}
