using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pip.Tests
{
    public class DownloadTests
    {
        const string Url = "https://pets.example/files/m.glb", Bundled = "d2921f89faad1a35177a6069751444df6d8e4452d955a554a49cdadedc93c339";
        const string PipLook = "look Body #F2CC4C", NoxLook = "look Body #403359";
        static readonly byte[] Nox = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Resources/nox.glb"));
        static readonly byte[] Dmg = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
        static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

        // The site offers a model: pet.look makes the pet poll again at once.
        static string Offer(PetRun run, string sha)
        {
            run.Server.SetAccount(new JObject { ["model"] = new JObject { ["sha256"] = sha, ["url"] = Url } });
            return Refresh(run);
        }

        static string Refresh(PetRun run)
        {
            var polls = run.Requests("GET /api/pet/me");
            run.Push("pet.look", null);
            return run.Until(_ => run.Requests("GET /api/pet/me") > polls) + run.Type("wait 1");
        }

        static PetRun Updatable(PetRun run, JObject mac)
        {
            Directory.CreateDirectory(Path.Combine(run.Data, "app/Pip.app/Contents"));
            run.Server.SetFile("/Pip-1.2.0.dmg", Dmg);
            run.Server.SetLatest(new JObject { ["version"] = "1.2.0", ["mac"] = mac });
            return run;
        }

        static JObject Mac(string file = "Pip-1.2.0.dmg", string sha = null, int bytes = 5000) =>
            new JObject { ["file"] = file, ["sha256"] = sha ?? Sha(Dmg), ["bytes"] = bytes };

        // Runs frames until the updater has ended (the install step runs a real process).
        static string UntilUpdateEnds(PetRun run) => run.Until(o => o.Contains("[Update] failed") || o.Contains("[Update] quitting"), "wait 0.5");

        // Job 15: an offered model is downloaded, checked, cached, parked while away, swapped in when home,
        // loaded from the cache on the next start; the bundled hash brings the bundled model back.
        [Fact]
        public void OfferedModelIsDownloadedCachedAndSwappedIn()
        {
            using var run = new PetRun();
            run.Server.SetFile("/files/m.glb", Nox);
            run.Start().Type("wait 0.5");
            run.Link();
            run.Push("pet.state", "{state:'away'}");
            Assert.Contains("[Pet] away", run.Until("[Pet] away"));
            var away = Offer(run, Sha(Nox));
            Assert.DoesNotContain("model swapped", away);
            Assert.True(File.Exists(Path.Combine(run.Data, "persistent/models", Sha(Nox) + ".glb")));

            run.Push("pet.state", "{state:'back'}");
            var home = run.Until("model swapped");
            Assert.Contains("[Pet] model swapped: " + Sha(Nox).Substring(0, 12), home);
            Assert.Contains(NoxLook, home);

            run.Quit();
            run.Server.SetAccount(new JObject { ["model"] = null });
            run.Start();
            Assert.Contains(NoxLook, run.Type("wait 1"));
            Assert.Equal(1, run.Requests("GET /files/m.glb"));

            var back = Offer(run, Bundled);
            Assert.Contains("[Pet] model swapped: bundled", back);
            Assert.Contains(PipLook, back);
        }

        // PetModelLoader: a bad cached file is deleted, not imported; a download whose hash does not match
        // keeps the current model and caches nothing; the next offer fetches again.
        [Fact]
        public void ModelHashIsCheckedOnCacheAndDownload()
        {
            using var run = new PetRun();
            var cached = Path.Combine(run.Data, "persistent/models", Sha(Nox) + ".glb");
            Directory.CreateDirectory(Path.GetDirectoryName(cached));
            File.WriteAllBytes(cached, Nox.Take(3000).ToArray());
            File.WriteAllText(Path.Combine(run.Data, "prefs.json"),
                new JObject { ["ints"] = new JObject(), ["floats"] = new JObject(), ["strings"] = new JObject { ["sellalor.pet.modelSha"] = Sha(Nox) } }.ToString());
            run.Server.SetFile("/files/m.glb", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Resources/pip.glb")));
            run.Start();
            Assert.DoesNotContain("model swapped", run.Type("wait 1"));
            Assert.False(File.Exists(cached));

            run.Link();
            var wrong = Offer(run, Sha(Nox));
            Assert.Contains("[Pet] model hash mismatch, keeping the current one", wrong);
            Assert.DoesNotContain("model swapped", wrong);
            Assert.Contains(PipLook, wrong);
            Assert.False(File.Exists(cached));

            run.Server.SetFile("/files/m.glb", Nox);
            Assert.Contains(NoxLook, Refresh(run));
            Assert.True(File.Exists(cached));
        }

        // Job 16: latest.json is read 30 s after the start; a bubble once a day, the menu row and About say
        // so; the bubble's click downloads and checks the file and reaches the macOS install.
        [Fact]
        public void UpdateIsFoundOfferedAndDownloaded()
        {
            using var run = Updatable(new PetRun(), Mac());
            run.Start();
            Assert.DoesNotContain("1.2.0", run.Type("wait 29"));
            Assert.Contains("button Version 1.2.0 is here. Click to update.", run.Type("wait 2"));
            Assert.Contains("button Update to 1.2.0", run.Menu());
            Assert.Contains("label Version 1.2.0 is available.", run.Type("button About", "wait 0.5"));

            var log = run.Type("button Version 1.2.0 is here") + UntilUpdateEnds(run);
            Assert.Contains("[Update] 1.0.0 -> 1.2.0: https://downloads.pets.example/Pip-1.2.0.dmg", log);
            Assert.Contains("[Update] failed: mac verify", log);
            Assert.DoesNotMatch(@"failed: (size|sha256|download)", log);

            run.Quit();
            run.Start();
            var again = run.Type("wait 31", "move 1714 200", "click right", "wait 0.5");
            Assert.Contains("button Update to 1.2.0", again);
            Assert.DoesNotContain("is here", again);
        }

        // UpdateCheck.ReadAsset: a file that is not a bare name on the download host, or a short sha256,
        // gives no asset, so the update opens the download page instead of downloading.
        [Fact]
        public void UnsafeAssetOpensTheDownloadPage()
        {
            using var run = Updatable(new PetRun(), Mac(file: "https://evil.example/Pip-1.2.0.dmg"));
            run.Start();
            run.Type("wait 31");
            Assert.Contains("[OpenURL] https://pets.example/download", run.Type("button Version 1.2.0 is here", "wait 1"));

            run.Server.SetLatest(new JObject { ["version"] = "1.2.0", ["mac"] = Mac(sha: Sha(Dmg).Substring(0, 63)) });
            run.Menu("button About", "wait 0.5");
            Assert.Contains("[OpenURL] https://pets.example/download", run.Type("button Update now", "wait 1"));
            Assert.Equal(0, run.Requests("GET /Pip-1.2.0.dmg"));
        }

        // Updater: a download of the wrong size, or with the wrong sha256, fails with the Failed bubble
        // and never reaches the install.
        [Fact]
        public void WrongSizeOrHashFailsTheUpdate()
        {
            using var run = Updatable(new PetRun(), Mac(bytes: 5001));
            run.Start();
            run.Type("wait 31", "button Version 1.2.0 is here");
            var size = UntilUpdateEnds(run);
            Assert.Contains("[Update] failed: size 5000, expected 5001", size);
            Assert.Contains("button The update didn't work. Click to download it.", size);

            run.Server.SetLatest(new JObject { ["version"] = "1.2.0", ["mac"] = Mac(sha: Sha(Nox)) });
            run.Type("wait 15");
            run.Menu("button About", "wait 0.5", "button Update now");
            var hash = UntilUpdateEnds(run);
            Assert.Contains("[Update] failed: sha256 " + Sha(Dmg), hash);
            Assert.Contains("button The update didn't work. Click to download it.", hash);
            Assert.DoesNotContain("mac verify", size + hash);
        }
    }
}
