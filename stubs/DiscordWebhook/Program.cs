// Stand-in for Discord's webhook API, from the command line: `DiscordWebhook --port 8787 --out run/discord
// [--rate N] [--max-bytes N] [--refuse-name NAME]`; runs until Ctrl-C, SIGTERM or standard input closes.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DiscordWebhook
{
    /// <summary>
    /// Reads the flags as name-value pairs into DiscordWebhookOptions, printing usage and returning
    /// 2 on an unknown flag, a missing value or a malformed number. It then starts
    /// DiscordWebhookServer and blocks until SIGINT, SIGTERM or end of standard input, which is not
    /// watched when it resolves to /dev/null.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var options = new DiscordWebhookOptions { Port = 8787, Log = Console.Out, ErrorLog = Console.Error };
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string value = i + 1 < args.Length ? args[++i] : throw new FormatException(args[i] + " needs a value");
                    switch (args[i - 1])
                    {
                        case "--port": options.Port = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--out": options.OutDir = value; break;
                        case "--rate": options.Rate = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--max-bytes": options.MaxBytes = long.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--refuse-name": options.RefuseName = value; break;
                        default: throw new FormatException("unknown option " + args[i - 1]);
                    }
                }
            }
            catch (FormatException ex)
            {
                Console.Error.WriteLine(ex.Message + "\nusage: DiscordWebhook --port 8787 --out run/discord [--rate N] [--max-bytes N] [--refuse-name NAME]");
                return 2;
            }
            using var server = new DiscordWebhookServer(options);
            int port = server.Start();
            Console.Error.WriteLine("Discord webhook stand-in on http://127.0.0.1:" + port + "/api/webhooks/<id>/<token>"
                + (options.OutDir != null ? ", saving to " + Path.GetFullPath(options.OutDir) : ""));
            var stop = new ManualResetEventSlim();
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            // A closed standard input ends it too, except /dev/null (started in the background), which is closed from the start.
            if (!StdinIsDevNull())
                new Thread(() => { try { while (Console.In.ReadLine() != null) { } } catch (IOException) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.Wait();
            Console.Error.WriteLine("Discord webhook stand-in stopped after " + server.Messages.Count + " messages.");
            return 0;
        }

        private static bool StdinIsDevNull()
        {
            try { return File.ResolveLinkTarget("/proc/self/fd/0", false)?.FullName == "/dev/null"; }
            catch (Exception) { return false; }
        }
    }
}
