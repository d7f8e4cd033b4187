using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using PipServer;
using Xunit;

namespace Pip.Tests
{
    // One run of the player as a person would start it: its own data folder and keychain, the
    // stand-in server for the site, the simulated clock, and typed input.
    public sealed class PetRun : IDisposable
    {
        static readonly string Root = FindRoot();
        public readonly string Data = Path.Combine(Path.GetTempPath(), "pip-test-" + Guid.NewGuid().ToString("N"));
        public readonly StandInServer Server;
        public readonly System.Collections.Generic.Dictionary<string, string> Env = new();   // more settings for the player
        readonly StringBuilder _out = new StringBuilder();
        Process _player;
        int _seen;

        public PetRun()
        {
            Directory.CreateDirectory(Data);
            Server = new StandInServer();
            Server.Start(0);
        }

        public string Output { get { lock (_out) return _out.ToString(); } }

        // Starts the player with the given command line (again after a quit: the same data folder).
        public PetRun Start(string args = "", string monitors = null)
        {
            var bin = Path.GetDirectoryName(typeof(PetRun).Assembly.Location);
            var config = bin.Contains("Release") ? "Release" : "Debug";
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(Root, "stubs/Player/bin", config, "net10.0/Player.dll") + "\" " + args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            psi.Environment["PIP_DATA"] = Data;
            psi.Environment["PIP_KEYCHAIN"] = Path.Combine(Data, "keychain");
            psi.Environment["PIP_ORIGIN"] = Server.Origin;
            psi.Environment["PIP_SIMCLOCK"] = "1";
            psi.Environment["LANG"] = "en_US.UTF-8";
            psi.Environment["HOME"] = Data;
            if (monitors != null) psi.Environment["PIP_MONITORS"] = monitors;
            foreach (var setting in Env) psi.Environment[setting.Key] = setting.Value;
            _player = new Process { StartInfo = psi };
            _player.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _player.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine("stderr: " + e.Data); };
            _player.Start();
            _player.BeginOutputReadLine();
            _player.BeginErrorReadLine();
            _seen = Output.Length;
            return this;
        }

        // Types the lines, then waits for the player to have done them all.
        public string Type(params string[] lines)
        {
            foreach (var l in lines) _player.StandardInput.WriteLine(l);
            _player.StandardInput.WriteLine("print");
            _player.StandardInput.WriteLine("wait 0");
            _player.StandardInput.Flush();
            WaitFor(@"== wait 0\s*$");
            var all = Output;
            var since = all.Substring(Math.Min(_seen, all.Length));
            _seen = all.Length;
            return since;
        }

        // Waits (real time) until the output since the last Type matches.
        public Match WaitFor(string pattern, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            var re = new Regex(pattern, RegexOptions.Multiline);
            while (DateTime.UtcNow < until)
            {
                var m = re.Match(Output, Math.Min(_seen, Output.Length));
                if (m.Success) return m;
                if (_player.HasExited) break;
                Thread.Sleep(20);
            }
            throw new Xunit.Sdk.XunitException("no /" + pattern + "/ in:\n" + Output);
        }

        // Right-clicks pip's body to open the menu (the pause lets the opening click pass), then types the lines.
        public string Menu(params string[] then) =>
            Type(new[] { "move 1714 200", "click right", "wait 0.5" }.Concat(then).ToArray());

        // Runs the clock in small steps, with a short real pause each (events come in real time), until done holds; at most 100.
        public string Until(Func<string, bool> done, string step = "wait 0.2", string seen = "")
        {
            for (int i = 0; i < 100 && !done(seen); i++)
            {
                Thread.Sleep(100);
                seen += Type(step);
            }
            return seen;
        }

        // Runs the clock until the text shows up.
        public string Until(string text)
        {
            var seen = Until(o => o.Contains(text));
            Assert.Contains(text, seen);
            return seen;
        }

        // Links through the menu row, confirmed on the site, and waits for the socket (and its hello when the server says one).
        public string Link()
        {
            Menu("button Link to Sellalor…", "wait 0.2");
            Assert.True(Server.Confirm((string)Server.Received()["codes"]["pet"]));
            var hello = Server.Hello;
            Func<string, bool> up = o => o.Contains("[Pet] linked") && (int)Server.Received()["sockets"] > 0 && (!hello || o.Contains("hello: protocol 1"));
            var seen = Until(up, seen: Type("wait 4"));
            Assert.True(up(seen), "not linked with a socket:\n" + seen);
            return seen;
        }

        // The server pushes a socket event (data as JSON) once the pet's socket is open; then the lines are typed.
        public string Push(string name, string data, params string[] then)
        {
            var json = data == null ? null : JToken.Parse(data);
            int got = 0;
            for (int i = 0; i < 50 && (got = Server.Push(name, json)) == 0; i++)
            {
                Thread.Sleep(100);
                Type("wait 0.2");
            }
            Assert.Equal(1, got);
            Thread.Sleep(400);
            return Type(then);
        }

        // How many requests ("GET /api/pet/me") the server has had.
        public int Requests(string request) => Server.Received()["requests"].Count(r => (string)r == request);

        // Quits as a person would, and waits for the player to end.
        public string Quit()
        {
            if (!_player.HasExited)
            {
                _player.StandardInput.WriteLine("quit");
                _player.StandardInput.Close();
                Assert.True(_player.WaitForExit(60000), "player did not quit");
            }
            _player.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            if (_player != null && !_player.HasExited) _player.Kill(true);
            Server.Dispose();
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }

        static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Pip.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
