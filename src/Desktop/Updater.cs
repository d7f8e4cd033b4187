using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using DordaRia.Net;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace DordaRia.Desktop
{
    // Automatic update from the site, no account and no press once installed.
    //
    // Download, check, swap, relaunch. The version and the asset come from
    // UpdateCheck, so there is one check and this never goes looking on its own.
    public sealed class Updater : MonoBehaviour
    {
        public enum Phase { Idle, Downloading, Checking, Installing, Failed, NotHere }

        const string AutoKey = "sellalor.pet.autoUpdate";

        // Set by the app: whether the pet is busy. Checked when the time comes
        // rather than held.
        public static Func<bool> Busy;

        static Updater _host;
        Coroutine _run;
        static bool _waiting;

        // What the user sees; Changed fires on every change.
        public static Phase State { get; private set; }
        public static float Progress { get; private set; }
        public static string Version { get; private set; }
        public static event Action Changed;

        // Off unless somebody has turned it on. The switch is read when it is
        // needed, so toggling it needs no restart.
        public static bool Auto
        {
            get { return PlayerPrefs.GetInt(AutoKey, 0) == 1; }
            set
            {
                PlayerPrefs.SetInt(AutoKey, value ? 1 : 0);
                PlayerPrefs.Save();
                Changed?.Invoke();
            }
        }

        void Awake() { _host = this; }

        // Whether this copy is able to swap its own app folder. A bundle whose
        // folder cannot be written to has to be moved first.
        public static bool Supported
            => !UpdateCheck.StoreInstall && MacAppPath() is string app && CanWrite(Path.GetDirectoryName(app));

        public static bool NeedsMove
            => MacAppPath() is string app && !CanWrite(Path.GetDirectoryName(app));

        // Run from whatever the check found. Asks for nothing; the choice was
        // already given once, in settings.
        public static void Begin()
        {
            // Without a host there is nothing to run the coroutine on, and without a version and
            // asset there is nothing to fetch, so the call quietly does nothing.
            if (_host == null || UpdateCheck.Latest == null || UpdateCheck.Asset == null) return;
            // A run already in progress is never started twice; Idle, Failed and NotHere all allow
            // a fresh attempt.
            if (State == Phase.Downloading || State == Phase.Checking || State == Phase.Installing) return;

            if (!Supported)
            {
                // Leave where it is. The current build is still the pet.
                Set(NeedsMove ? Phase.NotHere : Phase.Failed);
                return;
            }
            _host._run = _host.StartCoroutine(_host.Run(UpdateCheck.Latest, UpdateCheck.Asset));
        }

        // Waits until the pet is not busy, checking once a minute, then begins
        // if the switch is still on.
        public static void BeginWhenQuiet()
        {
            // Only one waiter at a time; a second call while the first still polls is dropped.
            if (_host == null || _waiting || !Auto || !Supported) return;
            _waiting = true;
            _host.StartCoroutine(_host.WhenQuiet());
        }

        IEnumerator WhenQuiet()
        {
            // A null Busy counts as not busy, so the update begins at once.
            while (Busy != null && Busy())
                yield return new WaitForSecondsRealtime(60f);
            _waiting = false;
            // The switch is read again here because it may have been turned off during the wait.
            if (Auto) Begin();
        }

        static void Set(Phase p, float progress = 0f)
        {
            State = p; Progress = progress;
            Changed?.Invoke();
        }

        // Downloads the asset, checks its length and sha256, then installs.
        IEnumerator Run(string version, UpdateCheck.Download asset)
        {
            Version = version;
            var dir = Path.Combine(Application.temporaryCachePath, "update");
            try { Directory.CreateDirectory(dir); }
            catch (Exception e) { Fail("cache folder: " + e.Message); yield break; }

            // The local name is the last segment of the URL path, so a query string never ends up
            // in the file name.
            var file = Path.Combine(dir, Path.GetFileName(new Uri(asset.Url).AbsolutePath));
            Debug.Log($"[Update] 1.0.0 -> {version}: {asset.Url}");

            // Downloading ---------------------------------------------------
            Set(Phase.Downloading, 0f);
            using (var req = new UnityWebRequest(asset.Url, UnityWebRequest.kHttpVerbGET))
            {
                // A cancelled or failed transfer leaves no partial file behind to be hashed on a
                // later run.
                req.downloadHandler = new DownloadHandlerFile(file) { removeFileOnAbort = true };
                req.timeout = 900;
                req.SetRequestHeader("User-Agent", SellalorApi.UserAgent);
                var op = req.SendWebRequest();
                var last = -1f;
                while (!op.isDone)
                {
                    // Progress is reported only in steps of at least two percent, so Changed fires
                    // about fifty times per download rather than every frame.
                    if (req.downloadProgress - last >= 0.02f)
                    {
                        last = req.downloadProgress;
                        Set(Phase.Downloading, last);
                    }
                    yield return null;
                }
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Fail($"download: {req.responseCode} {req.error}");
                    yield break;
                }
            }

            // Verifying -----------------------------------------------------
            Set(Phase.Checking, 0f);
            // The hash is real disk I/O, so it runs off the main thread.
            string hash = null; long size = 0;
            // The lambda writes size and hash from the worker thread; they are read only after
            // IsCompleted, once the task is finished.
            var hashing = System.Threading.Tasks.Task.Run(() =>
            {
                size = new FileInfo(file).Length;
                using var stream = File.OpenRead(file);
                using var sha = SHA256.Create();
                hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            });
            while (!hashing.IsCompleted) yield return null;
            if (hashing.IsFaulted)
            {
                Fail("hash: " + hashing.Exception?.GetBaseException().Message);
                yield break;
            }
            // A size of zero or less means none was given and the length check is skipped; the
            // checksum is always compared.
            if (asset.Bytes > 0 && size != asset.Bytes)
            {
                Fail($"size {size}, expected {asset.Bytes}");
                yield break;
            }
            if (!string.Equals(hash, asset.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Fail($"sha256 {hash}, expected {asset.Sha256}");
                yield break;
            }

            // Nested coroutine: Run ends only when MacInstall has finished or failed.
            yield return MacInstall(dir, file);
        }

        // One place for "no": the state goes to Failed and the reason goes to
        // the log where it can be traced without a screenshot.
        static void Fail(string why)
        {
            Debug.LogWarning("[Update] failed: " + why);
            Set(Phase.Failed);
        }

        // ------------------------------------------------------------- platform

        // Without a visible console window, and with its output kept.
        // What is killed on timeout is the process itself; the tools used do
        // not spawn children.
        static IEnumerator Exec(string exe, string args, Action<int, string> done,
            float timeout = 300f)
        {
            var output = new System.Text.StringBuilder();
            Process p;
            try
            {
                p = new Process
                {
                    StartInfo = new ProcessStartInfo(exe, args)
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true, RedirectStandardError = true,
                    }
                };
                p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
            }
            catch (Exception e) { done(-1, e.Message); yield break; }

            // Real time, not scaled time, so a paused or slowed game does not stretch the timeout.
            var until = Time.realtimeSinceStartup + timeout;
            while (!p.HasExited && Time.realtimeSinceStartup < until)
                yield return new WaitForSecondsRealtime(0.25f);
            if (!p.HasExited)
            {
                try { p.Kill(); } catch { }
                p.Dispose();
                // Codes -1 (could not start) and -2 (timeout) can never clash with a real exit
                // code from bash.
                done(-2, "timeout");
                yield break;
            }
            // Lets the output handlers drain before the text is read.
            p.WaitForExit();
            string text;
            lock (output) text = output.ToString();
            var code = p.ExitCode;
            p.Dispose();
            done(code, text);
        }

        // Detached, so it can carry on after this process is gone, and without
        // a window.
        static bool Spawn(string exe, string args)
        {
            try
            {
                Process.Start(new ProcessStartInfo(exe, args)
                    { UseShellExecute = false, CreateNoWindow = true });
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Update] helper did not start: " + e.Message);
                return false;
            }
        }

        // Shows Installing, then quits after a short pause so the helper can
        // swap the app.
        static void QuitForInstall()
        {
            Set(Phase.Installing);
            Debug.Log("[Update] quitting so the helper can swap the app");
            _host.StartCoroutine(QuitSoon());
        }

        static IEnumerator QuitSoon()
        {
            yield return new WaitForSecondsRealtime(1.5f);
            Application.Quit();
        }

        // Whether this account can write to the directory that holds the app.
        // The honest way to find out is to try.
        static bool CanWrite(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            try
            {
                // The process id in the name keeps two running copies from racing on the same
                // probe file.
                var probe = Path.Combine(dir, ".sellalor-write-test-" + Process.GetCurrentProcess().Id);
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        // Path into a single-quoted shell word.
        static string Sh(string s) => "'" + s.Replace("'", "'\\''") + "'";

        // Where the .app that is running lives, or null when this is not a
        // bundled build at all.
        static string MacAppPath()
        {
            // dataPath in a bundle is .../Name.app/Contents, so its parent is the .app itself.
            var dir = Path.GetDirectoryName(Application.dataPath.TrimEnd('/'));
            return dir != null && dir.EndsWith(".app", StringComparison.OrdinalIgnoreCase) ? dir : null;
        }

        // Mounts the downloaded .dmg read-only, checks the new app's signature
        // and that its signing team matches the running app's, then hands the
        // swap to a helper that waits for this process to exit, replaces the
        // bundle, puts the old one back on failure and relaunches.
        IEnumerator MacInstall(string dir, string dmg)
        {
            var app = MacAppPath();
            var mount = Path.Combine(dir, "mnt");
            var verify = Path.Combine(dir, "verify.sh");
            var swap = Path.Combine(dir, "install.sh");
            var log = Path.Combine(dir, "install.log");
            var mine = Process.GetCurrentProcess().Id;

            // The last line echoed on success is the path of the new app; every failure exits with
            // its own code from 3 to 6 and detaches the image first.
            File.WriteAllText(verify, $@"#!/bin/bash
set -u
APP={Sh(app)}; DMG={Sh(dmg)}; MNT={Sh(mount)}
hdiutil detach ""$MNT"" -quiet -force 2>/dev/null; mkdir -p ""$MNT""
hdiutil attach -nobrowse -readonly -noautoopen -mountpoint ""$MNT"" ""$DMG"" >/dev/null || {{ echo 'attach failed'; exit 3; }}
NEW=$(find ""$MNT"" -maxdepth 1 -name '*.app' -type d | head -1)
[ -n ""$NEW"" ] || {{ echo 'no app in the dmg'; hdiutil detach ""$MNT"" -quiet; exit 4; }}
codesign --verify --deep --strict ""$NEW"" || {{ echo 'new app: bad signature'; hdiutil detach ""$MNT"" -quiet; exit 5; }}
team() {{ codesign -dv ""$1"" 2>&1 | sed -n 's/^TeamIdentifier=//p'; }}
T_NEW=$(team ""$NEW""); T_OLD=$(team ""$APP"")
if [ -z ""$T_OLD"" ] || [ ""$T_OLD"" = 'not set' ] || [ ""$T_NEW"" != ""$T_OLD"" ]; then
  echo ""team mismatch: '$T_NEW' vs '$T_OLD'""; hdiutil detach ""$MNT"" -quiet; exit 6
fi
echo ""$NEW""
");
            int code = 0;
            string outp = null;
            yield return Exec("/bin/bash", Sh(verify), (c, o) => { code = c; outp = o; });
            if (code != 0)
            {
                Fail($"mac verify ({code}): {outp?.Trim()}");
                yield break;
            }
            // Only the final output line is taken, since hdiutil or codesign may print earlier
            // lines into the same buffer.
            var lines = outp.Trim().Split('\n');
            var extracted = lines[lines.Length - 1].Trim();

            // The helper polls until this pid is gone, so the bundle is never replaced while it is
            // running.
            File.WriteAllText(swap, $@"#!/bin/bash
APP={Sh(app)}; NEW={Sh(extracted)}; MNT={Sh(mount)}; DMG={Sh(dmg)}
while kill -0 {mine} 2>/dev/null; do sleep 0.3; done
rm -rf ""$APP.old""
if ! mv ""$APP"" ""$APP.old""; then
  echo 'could not move the old app aside, leaving it as it is'
elif ditto ""$NEW"" ""$APP""; then
  rm -rf ""$APP.old""; echo ""updated $APP""
else
  echo 'swap failed, putting the old app back'; rm -rf ""$APP""; mv ""$APP.old"" ""$APP""
fi
hdiutil detach ""$MNT"" -quiet -force; rm -f ""$DMG""
open ""$APP""
");
            // nohup plus the trailing & lets the helper outlive this process, and its output goes
            // to install.log for later tracing.
            if (!Spawn("/bin/bash", $"-c {Sh($"nohup /bin/bash {Sh(swap)} > {Sh(log)} 2>&1 &")}"))
            {
                Fail("mac helper");
                yield break;
            }
            // Quitting is what releases the helper's wait loop; without it the swap never happens.
            QuitForInstall();
        }
    }
}
