using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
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
