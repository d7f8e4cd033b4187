using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pip.Tests
{
    public class LinkTests
    {
        const string LinkRow = "button Link to Sellalor…";
        const string Expired = "button The link code ran out. Click me for a new one.";

        // The keychain stand-in, as a person's machine has it: (exit code, stored value).
        static (int, string) Keychain(PetRun run, string args)
        {
            // Standard output is read to its end before WaitForExit. The returned text is the
            // stored value for a lookup with -w and is empty when nothing is found.
            var psi = new ProcessStartInfo("/usr/bin/security", args) { RedirectStandardOutput = true, RedirectStandardError = true };
            // This points the command at the same per-run store the pet process uses, so each test
            // gets a keychain of its own.
            psi.Environment["PIP_KEYCHAIN"] = Path.Combine(run.Data, "keychain");
            using var p = Process.Start(psi);
            var output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        /// <summary>
        /// Gives the trimmed value alone. A lookup for an entry that is gone gives "", which the
        /// unlink and sign-out tests compare against.
        /// </summary>
        static string Stored(PetRun run, string account) =>
            Keychain(run, "find-generic-password -a " + account + " -s GarlaNix -w").Item2;

        // Links through the menu and the page it opened, confirmed as the person on /my/pet does.
        static string Link(PetRun run)
        {
            var shown = run.Menu("button Link to Sellalor…", "wait 0.1");
            // Group 1 is the page path with its query and group 2 is the code. Only the path is
            // kept, and it is appended to the test server's Origin so the confirmation reaches the
            // local server rather than the public host.
            var page = Regex.Match(shown, @"\[OpenURL\] https://pets\.example(/my/pet\?code=(\w+))");
            Assert.True(page.Success, shown);
            Assert.Contains("label " + page.Groups[2].Value, shown);
            using var http = new HttpClient();
            // Adding confirm=1 to the page request stands in for the person confirming on the
            // page. The wait afterwards has to be long enough for the pet to notice the
            // confirmation and reach Ready.
            Assert.Contains("confirmed", http.GetStringAsync(run.Server.Origin + page.Groups[1].Value + "&confirm=1").Result);
            Assert.Contains("[Pet] state Ready", run.Type("wait 3.2"));
            return Stored(run, "pet-token");
        }

        // Job 9: code card, page opened, polled until confirmed, Ready; token kept and used on the next start.
        [Fact]
        public void LinksThroughThePageAndKeepsTheToken()
        {
            using var run = new PetRun();
            run.Start();
            Assert.Contains("[Pet] state Unlinked", run.Type("wait 0.5"));
            var card = run.Menu("button Link to Sellalor…", "wait 0.1");
            Assert.Contains("label Link your pet", card);
            Assert.Contains("label Open https://pets.example/my/pet and enter this code:", card);
            // The code is taken from the server's record of issued codes, not parsed from the
            // card, so the card text and the opened address can both be checked against it.
            var code = (string)run.Server.Received()["codes"]["pet"];
            Assert.Contains("[OpenURL] https://pets.example/my/pet?code=" + code, card);
            Assert.Contains("label " + code, run.Type("wait 3.2"));   // still waiting on the person

            run.Server.Confirm(code);
            var linked = run.Type("wait 3.2");
            Assert.Contains("[Pet] linked", linked);
            Assert.Contains("[Pet] state Ready", linked);
            Assert.DoesNotContain("label Link your pet", linked);
            Assert.Contains("button Unlink from Sellalor", run.Menu());
            var token = Stored(run, "pet-token");
            Assert.StartsWith("pet_", token);

            run.Quit();
            run.Start();
            Assert.Contains("[Pet] state Ready", run.Type("wait 0.5"));
            // After the restart there is still only one link-start request in total, which shows
            // the kept token was used and no new code was asked for.
            Assert.Equal(1, run.Requests("POST /api/pet/link/start"));
            Assert.Equal(token, Stored(run, "pet-token"));
        }

        // Job 9: cancel on the card; a failed start and an expired code say so in a bubble that retries.
        [Fact]
        public void CancelFailureAndExpiryOfferARetry()
        {
            using var run = new PetRun();
            run.Start();
            run.Type("wait 0.5");
            run.Menu("button Link to Sellalor…", "wait 0.1");
            var back = run.Type("button Cancel", "wait 0.1");
            Assert.Contains("[Pet] state Unlinked", back);
            Assert.DoesNotContain("label Link your pet", back);
            Assert.Matches("model pip shown True", back);

            // A server error on link start goes straight to LinkExpired and shows a trouble
            // bubble. Clicking that bubble starts a fresh link, which gets a new code and opens
            // the page for it.
            run.Server.Fail("/api/pet/link/start", 500, 1);
            var failed = run.Menu("button Link to Sellalor…", "wait 0.1");
            Assert.Contains("[Pet] state LinkExpired", failed);
            Assert.Contains("button Sellalor is having trouble: the site has a problem (HTTP 500)", failed);
            var retried = run.Type("button Sellalor is having trouble", "wait 0.1");
            Assert.Contains("label Link your pet", retried);
            var code = (string)run.Server.Received()["codes"]["pet"];
            Assert.Contains("[OpenURL] https://pets.example/my/pet?code=" + code, retried);

            run.Server.Expire(code);
            var expired = run.Type("wait 3.2");
            Assert.Contains("[Pet] state LinkExpired", expired);
            Assert.Contains(Expired, expired);
            var again = run.Type("button The link code ran out", "wait 0.1");
            Assert.Contains("[Pet] state Linking", again);
            // The retry after expiry must issue a code different from the expired one.
            Assert.NotEqual(code, (string)run.Server.Received()["codes"]["pet"]);
        }

        // Rule: poll 5xx waits with LinkTrouble on the card, 4xx ends as expired, and so does expiresIn.
        [Fact]
        public void LinkPollTroubleAndDeadline()
        {
            using var run = new PetRun();
            run.Start();
            run.Type("wait 0.5");
            run.Menu("button Link to Sellalor…", "wait 0.1");
            run.Server.Fail("/api/pet/link/poll", 503, 1);
            // A 503 on a poll keeps the card open and adds a Still waiting line. A later wait
            // without a failure shows the card without that line, so the notice clears on the next
            // good poll.
            var waiting = run.Type("wait 3.2");
            Assert.Contains("label Still waiting: the site has a problem (HTTP 503)", waiting);
            Assert.Contains("label Link your pet", waiting);
            var pending = run.Type("wait 3");
            Assert.DoesNotContain("Still waiting", pending);
            Assert.Contains("label Link your pet", pending);

            // A 4xx on a poll, unlike a 5xx, ends the link as expired.
            run.Server.Fail("/api/pet/link/poll", 403, 1);
            var refused = run.Type("wait 3");
            Assert.Contains("[Pet] state LinkExpired", refused);
            Assert.Contains(Expired, refused);

            // With expiresIn 7 on the account, the card is still up after 6 s and shows the
            // expired bubble within 4 s more. The deadline comes from expiresIn even though every
            // poll succeeds.
            run.Server.SetAccount(new JObject { ["expiresIn"] = 7 });
            Assert.Contains("label Link your pet", run.Type("button The link code ran out", "wait 0.1"));
            Assert.DoesNotContain(Expired, run.Type("wait 6"));
            Assert.Contains(Expired, run.Type("wait 4"));
        }

        // Rule: a token the site (PollOnce) or the hub (refresh) answers 401 for is forgotten here.
        [Fact]
        public void RejectedTokensAreForgotten()
        {
            using var run = new PetRun();
            // Both tokens are seeded before the start, so the first requests carry them. The
            // rejection has to remove both from the store.
            Keychain(run, "add-generic-password -a pet-token -s GarlaNix -w pet_gone");
            Keychain(run, "add-generic-password -a hub-token -s GarlaNix -w hub_gone");
            run.Start();
            var start = run.Type("wait 0.5");
            Assert.Contains("[Pet] token rejected", start);
            Assert.Contains("[Pet] state Unlinked", start);
            Assert.Contains("[Hub] this computer is no longer linked", start);
            // Each lookup must exit with 44 and give no value, as it does for an entry that is not
            // there.
            Assert.Equal(44, Keychain(run, "find-generic-password -a pet-token -s GarlaNix -w").Item1);
            Assert.Equal(44, Keychain(run, "find-generic-password -a hub-token -s GarlaNix -w").Item1);
            var menu = run.Menu();
            Assert.Contains(LinkRow, menu);
            Assert.Contains("button Sign in to the hub…", menu);
        }

        // Job 12: the stay row toggles it, sends it to the account, and it is remembered for the next start.
        [Fact]
        public void StayIsRememberedAndSentToTheAccount()
        {
            using var run = new PetRun();
            run.Start();
            run.Type("wait 0.5");
            Link(run);
            Assert.Contains("button Stay on the desktop while I play", run.Menu());
            Assert.Contains("[Pet] stay on the desktop during flights: on", run.Menu("button Stay on the desktop while I play", "wait 0.1"));
            // Single also checks that one toggle sends exactly one stay request.
            Assert.True((bool)run.Server.Received()["stay"].Single()["stay"]);

            run.Quit();
            // Socket messages are counted before the restart. The loop then waits up to 50 steps
            // of 0.2 s (10 s) for a new one, and the first new message must carry the remembered
            // stay setting.
            int said = run.Server.Received()["socketIn"].Count();
            run.Start();
            run.Type("wait 0.5");
            Assert.Contains("button ● Stay on the desktop while I play", run.Menu());
            for (int i = 0; i < 50 && run.Server.Received()["socketIn"].Count() == said; i++) run.Type("wait 0.2");
            var hello = run.Server.Received()["socketIn"].Skip(said).First();
            Assert.Equal("pet.stay", (string)hello["event"]);
            Assert.True((bool)hello["data"]["stay"]);
            run.Menu("button Stay on the desktop while I play", "wait 0.1");
            // Toggling off sends false. The menu row then loses the ● mark that shows the setting
            // is on.
            Assert.False((bool)run.Server.Received()["stay"].Last()["stay"]);
            Assert.Contains("button Stay on the desktop while I play", run.Menu());
        }

        // Job 13: unlink revokes the token on the account and forgets it here, for the next start too.
        [Fact]
        public void UnlinkRevokesAndForgets()
        {
            using var run = new PetRun();
            run.Start();
            run.Type("wait 0.5");
            var token = Link(run);
            var gone = run.Menu("button Unlink from Sellalor", "wait 0.1");
            Assert.Contains("[Pet] state Unlinked", gone);
            Assert.Equal(token, (string)run.Server.Received()["revoked"].Single());
            Assert.Equal("", Stored(run, "pet-token"));
            Assert.Contains(LinkRow, run.Menu());

            run.Quit();
            // Only requests made after the restart are checked. An unlinked start must not ask for
            // the pet's account at all.
            int before = run.Server.Received()["requests"].Count();
            run.Start();
            Assert.Contains("[Pet] state Unlinked", run.Type("wait 0.5"));
            Assert.DoesNotContain("GET /api/pet/me", run.Server.Received()["requests"].Skip(before).Select(r => (string)r));
        }

        // Job 14: hub code and page, email and tester's nox in the menu, the account's pet token adopted, sign out.
        [Fact]
        public void HubSignInAdoptsThePetAndSignsOut()
        {
            using var run = new PetRun();
            run.Server.SetHub("me@example.com", true, "pet_from_hub");
            run.Start();
            run.Type("wait 0.5");
            var opened = run.Menu("button Sign in to the hub…", "wait 0.1");
            var code = (string)run.Server.Received()["codes"]["hub"];
            Assert.Contains("[OpenURL] https://garlanix.example/link?code=" + code, opened);
            Assert.Contains("button Hub sign-in code: " + code, run.Menu());
            // Clicking the code row in the menu opens the sign-in page again with the same code.
            Assert.Contains("[OpenURL] https://garlanix.example/link?code=" + code, run.Type("button Hub sign-in code", "wait 0.1"));

            run.Server.Confirm(code);
            var linked = run.Type("wait 3.2");
            Assert.Contains("[Hub] computer linked", linked);
            Assert.Contains("[Pet] Sellalor link taken from the GarlaNix account", linked);
            Assert.Contains("[Pet] state Ready", linked);
            Assert.Equal("pet_from_hub", Stored(run, "pet-token"));
            var menu = run.Menu();
            Assert.Contains("button Signed in as me@example.com (disabled)", menu);
            // The Pet submenu and the Nox entry appear only after hub sign-in with the account set
            // up above.
            Assert.Contains("button Pet  ›", menu);
            Assert.Contains("button Nox", run.Type("button Pet  ›", "wait 0.1"));

            run.Type("button Back", "wait 0.1", "button Sign out of the hub", "wait 0.1");
            // Signing out revokes exactly one token, and the hub token is removed from the store
            // while the pet link is kept.
            Assert.Single(run.Server.Received()["revoked"]);
            menu = run.Menu();
            Assert.Contains("button Sign in to the hub…", menu);
            Assert.DoesNotContain("Pet  ›", menu);
            Assert.Equal("", Stored(run, "hub-token"));
        }

        // Rule: the account's pet token is not adopted over a pet that is already linked.
        [Fact]
        public void AdoptionRefusedWhileLinked()
        {
            using var run = new PetRun();
            run.Start();
            run.Type("wait 0.5");
            var own = Link(run);
            // The pet is already linked before the hub offers its own pet token. The test checks
            // that linking the hub still succeeds and the first token stays stored.
            run.Server.SetHub(null, false, "pet_from_hub");
            run.Menu("button Sign in to the hub…", "wait 0.1");
            run.Server.Confirm((string)run.Server.Received()["codes"]["hub"]);
            var linked = run.Type("wait 3.2");
            Assert.Contains("[Hub] computer linked", linked);
            Assert.DoesNotContain("taken from the GarlaNix account", linked);
            Assert.Equal(own, Stored(run, "pet-token"));
        }

        // Rule: where there is no keychain (a Windows player), both tokens are kept and used on the next start.
        [Fact]
        public void TokensKeptWithoutAKeychain()
        {
            using var run = new PetRun();
            run.Env["PIP_PLATFORM"] = "WindowsPlayer";
            // A plain file stands where the keychain folder would be, so the keychain store cannot
            // be created there. The second start reaching Ready and showing the signed-in row
            // shows that both tokens were kept some other way.
            File.WriteAllText(Path.Combine(run.Data, "no-keychain"), "");   // a keychain path that can't be made
            run.Env["PIP_KEYCHAIN"] = Path.Combine(run.Data, "no-keychain", "keychain");
            run.Server.SetHub("me@example.com", false, "pet_from_hub");
            run.Start();
            run.Menu("button Sign in to the hub…", "wait 0.1");
            run.Server.Confirm((string)run.Server.Received()["codes"]["hub"]);
            run.Until("[Pet] state Ready");
            run.Quit();
            run.Start();
            Assert.Contains("[Pet] state Ready", run.Until("[Pet] state Ready"));
            Assert.Contains("button Signed in as me@example.com (disabled)", run.Menu());
        }
    }
}
