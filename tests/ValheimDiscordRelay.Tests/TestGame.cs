/*
 * Runs games for the tests in two ways. TestGame hosts one world inside the test process through
 * GameSession and steps its frames itself. HostProcess starts the Host program as a separate
 * dotnet process, drives it by writing commands to its standard input and collects its output
 * lines. TestDiscord wraps a local webhook server so tests can read the messages each webhook id
 * received. The assembly attribute turns off parallel test runs, so the shared TestGame is used by
 * one test at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DiscordWebhook;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimDiscordRelay.Tests
{
    /// <summary>
    /// A hosted world started in this process the way the host starts it, in a fresh BepInEx folder. The
    /// plug-in loads once a process, as in the game, so every test of this process shares it and puts back
    /// the settings it changes; a test that needs a fresh game or several runs HostProcess.
    /// </summary>
    internal sealed class TestGame
    {
        private static TestGame s_shared;
        /// <summary>
        /// Built on first access and then reused by every test for the life of the process, so a
        /// setting a test changes stays changed until the test sets it back.
        /// </summary>
        public static TestGame Shared => s_shared ??= new TestGame();

        /// <summary>
        /// Lines the session reports, appended from its output callback under a lock on this list;
        /// Output takes a joined snapshot under the same lock.
        /// </summary>
        private readonly List<string> _output = new List<string>();
        public GameSession Session { get; }
        public string Root { get; }

        private TestGame()
        {
            Root = NewRoot(null);
            var options = new HostOptions { Mode = "host", Root = Root, Name = "Astrid", Id = "76561190000005678", Port = FreePort() };
            Session = GameSession.Start(options, line => { lock (_output) _output.Add(line); });
            Session.RunFor(0.3);
        }

        public string Output { get { lock (_output) return string.Join("\n", _output); } }
        /// <summary>
        /// Read from disk on every access, so each call sees the log as it stands then.
        /// </summary>
        public string Log => File.ReadAllText(Path.Combine(Root, "LogOutput.log"));
        public string CfgPath => Path.Combine(Root, "config", "com.velvemex.ValheimDiscordRelay.cfg");

        public void Run(params string[] commands)
        {
            foreach (string c in commands) Session.Command(c);
        }

        /// <summary>Runs frames until the condition holds; fails after the timeout.</summary>
        public void RunUntil(Func<bool> condition, double seconds = 20, string what = "condition")
        {
            // Uses wall-clock UTC time, not game time, so the timeout still holds when a test
            // raises UnityEngine.Time.timeScale, as Respawn does.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // The condition is checked before the deadline, so a condition that already holds
                // returns without running a frame; on timeout the failure message carries the
                // whole session output.
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what + "\n" + Output);
                Session.FramePaced();
            }
        }

        /// <summary>A new BepInEx folder, with the plug-in's .cfg when given.</summary>
        public static string NewRoot(string cfg)
        {
            // A new GUID-named folder under the temp path on each call, so each game gets its own
            // config folder and log file.
            string root = Path.Combine(Path.GetTempPath(), "vdr-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            // With a null cfg no file is written and the config folder stays empty.
            if (cfg != null) File.WriteAllText(Path.Combine(root, "config", "com.velvemex.ValheimDiscordRelay.cfg"), cfg);
            return root;
        }

        public static int FreePort()
        {
            // Binding to port 0 makes the operating system choose an unused loopback port, which
            // is read back and then released for the caller.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>A game run by the host program in its own process, driven through its standard input.</summary>
    internal sealed class HostProcess : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        public string Root { get; }

        public HostProcess(string mode, string name = null, string id = null, int port = 0, string connect = null, string cfg = null, bool noMod = false, string root = null)
        {
            Root = root ?? TestGame.NewRoot(cfg);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            // Mode comes first, then --root; each optional flag is added only when given, because
            // Add skips null values and a port of 0 passes no --port.
            foreach (string a in new[] { mode, "--root", Root }) info.ArgumentList.Add(a);
            void Add(string key, string value) { if (value != null) { info.ArgumentList.Add(key); info.ArgumentList.Add(value); } }
            Add("--name", name);
            Add("--id", id);
            Add("--port", port == 0 ? null : port.ToString());
            Add("--connect", connect);
            if (noMod) info.ArgumentList.Add("--no-mod");
            _process = Process.Start(info);
            // Standard output and standard error go into the same list, so Output interleaves them
            // in arrival order; the null Data that marks end of stream is dropped.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        public void Send(params string[] commands)
        {
            foreach (string c in commands) _process.StandardInput.WriteLine(c);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for the output to hold the text (past the first `after` lines).</summary>
        public void WaitFor(string text, double seconds = 30)
        {
            WaitUntil(() => Output.Contains(text), seconds, text);
        }

        public void WaitUntil(Func<bool> condition, double seconds, string what)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // Also fails as soon as the process has exited, so a host that ends early stops
                // the wait at once instead of after the full timeout.
                Assert.True(DateTime.UtcNow < end && !_process.HasExited, "timed out waiting for " + what + "\n" + Output);
                Thread.Sleep(50);
            }
        }

        /// <summary>Runs the commands and waits until the host has carried them out.</summary>
        public void Do(params string[] commands)
        {
            // Counts output lines equal to "> wait 0". With two such lines already present, before
            // is 2 and the wait ends when a third appears, so markers from earlier Do calls are
            // not mistaken for this batch's.
            int Done() { lock (_lines) return _lines.Count(l => l == "> wait 0"); }
            int before = Done();
            Send(commands);
            Send("wait 0");
            WaitUntil(() => Done() > before, 60, string.Join(", ", commands));
        }

        public void Quit(double seconds = 30)
        {
            if (_process.HasExited) return;
            Send("quit");
            // The bounded wait fails the test with the host's output if it hangs; the second
            // WaitForExit without a timeout then also waits for the redirected output handlers to
            // finish.
            Assert.True(_process.WaitForExit((int)(seconds * 1000)), "the game did not end\n" + Output);
            _process.WaitForExit();
        }

        public void Dispose()
        {
            // A failed Quit is swallowed so disposal still goes on to kill the process tree if it
            // is running and then release the process.
            try { Quit(); } catch { }
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }
    }

    /// <summary>The Discord stand-in on a free loopback port.</summary>
    internal sealed class TestDiscord : IDisposable
    {
        public DiscordWebhookServer Server { get; }

        public TestDiscord(int rate = 0, string refuseName = null)
        {
            // Port 0 is passed so the server is not tied to a fixed port; Url asks the server for
            // each webhook's address.
            Server = new DiscordWebhookServer(new DiscordWebhookOptions { Port = 0, Rate = rate, RefuseName = refuseName });
            Server.Start();
        }

        public string Url(string id) => Server.WebhookUrl(id);
        /// <summary>
        /// Builds a new filtered list on each call, so a list a test took earlier does not grow as
        /// more messages arrive.
        /// </summary>
        public List<DiscordMessage> To(string id) => Server.Messages.Where(m => m.WebhookId == id).ToList();
        public void Dispose() => Server.Dispose();
    }
}
