using Newtonsoft.Json.Linq;
using Xunit;

namespace Pip.Tests
{
    public class LiveTests
    {
        // A pet linked through the menu on the account given, its socket up (and said hello when the server does).
        static PetRun Linked(string account = null, bool hello = true)
        {
            var run = new PetRun();
            if (account != null) run.Server.SetAccount(JObject.Parse(account));
            run.Server.Hello = hello;
            run.Start().Type("wait 1");
            var seen = run.Link();
            Assert.True(!hello || seen.Contains("hello: protocol 1"));
            return run;
        }

        // Runs the clock in 5 s steps until the pet polls again: the seconds it took and the last step's print.
        static (int, string) NextPoll(PetRun run)
        {
            int before = run.Requests("GET /api/pet/me"), s = 0;
            var seen = "";
            while (run.Requests("GET /api/pet/me") == before && s < 400) { seen = run.Type("wait 5"); s += 5; }
            return (s, seen);
        }

        // Job 10: the live state by poll: Unhatched with the egg nudge, then Ready with the look, the unread
        // growth bubble in the site's locale naming its provider, and the next poll 300 s on with a socket.
        [Fact]
        public void LiveStateArrivesByPoll()
        {
            using var run = Linked("{hatched:false}");
            Assert.Contains("[Pet] state Unhatched", run.Output);
            Assert.Contains("button Your egg is waiting on Sellalor!", run.Type("wait 6"));

            run.Server.SetAccount(JObject.Parse("{hatched:true,unread:3,locale:'de',provider:{name:'Xenpips',site:'https://xen.example'}," +
                "look:{key:'k1',scale:1.5,gearHidden:['^Jetpack'],materials:{Body:{color:'#FF0000'}}}}"));
            var (_, ready) = NextPoll(run);
            Assert.Contains("[Pet] state Ready", ready);
            Assert.Contains("scale 1.5", ready);
            Assert.Matches(@"parts Body, Head, Antenna.*Radar\r?\n", ready);
            Assert.Contains("look Body #FF0000", ready);
            Assert.Contains("button 3 Neuigkeiten auf Xenpips!", ready);
            Assert.Contains("[OpenURL] https://xen.example", run.Type("button Neuigkeiten"));

            run.Server.SetAccount(JObject.Parse("{unread:5}"));
            var (s, grown) = NextPoll(run);
            Assert.InRange(s, 295, 340);
            Assert.Contains("button 2 Neuigkeiten auf Xenpips!", grown);
        }

        // Job 11: socket events: hello, away and back, react (score, love, caught), the flight badge, say with a
        // foreign link dropped, and look / revoked / error each fetching the state again.
        [Fact]
        public void SocketEventsActOnThePet()
        {
            using var run = Linked();
            Assert.Contains("[Pet] away: flying with you in the game", run.Push("pet.state", "{state:'away'}", "wait 3"));
            Assert.DoesNotContain("model pip", run.Type());
            var home = run.Push("pet.state", "{state:'back'}", "wait 3");
            Assert.Contains("[Pet] home", home);
            Assert.Contains("model pip shown True", home);

            var score = run.Push("pet.react", "{emotion:'happy',points:5,scene:'sky',rarity:'epic'}", "wait 0.3");
            Assert.Contains("clip loop", score);
            Assert.Contains("texture star", score);
            Assert.Contains("label +1 / +5 points", score);
            var legend = run.Push("pet.react", "{emotion:'happy',points:0,legend:true}", "wait 0.3");
            Assert.Contains("texture trophy", legend);
            Assert.Matches(@"label \+1\r?\n", legend);
            run.Type("wait 2");
            Assert.Contains("texture 64x64 #FF5C8A", run.Push("pet.react", "{emotion:'love'}", "wait 0.3"));
            run.Type("wait 2");
            Assert.Contains("clip happy", run.Push("pet.react", "{emotion:'happy'}", "wait 0.1"));

            var badge = run.Push("pet.flight", "{flying:true}", "wait 2");
            Assert.Contains("texture plane", badge);
            Assert.Contains("texture eye", badge);
            Assert.DoesNotContain("texture eye", run.Push("pet.flight", "{flying:false}", "wait 0.1"));

            Assert.Contains("button Hi there", run.Push("pet.say", "{text:'Hi there',link:'https://evil.example/x'}", "wait 0.1"));
            var click = run.Type("button Hi there");
            Assert.Contains("[OpenURL] https://pets.example\n", click.Replace("\r", ""));
            Assert.DoesNotContain("evil", click);

            foreach (var name in new[] { "pet.look", "pet.revoked", "pet:error" })
            {
                int before = run.Requests("GET /api/pet/me");
                run.Push(name, null, "wait 0.1");
                Assert.Equal(before + 1, run.Requests("GET /api/pet/me"));
            }
        }

        // PollOnce: Outdated before Unavailable before Unhatched before Ready; a 401 forgets the link.
        [Fact]
        public void PollPhaseOrderAnd401()
        {
            using var run = Linked("{minBuild:'2026-11-12',pipNull:true,hatched:false}");
            Assert.Contains("[Pet] state Outdated", run.Output);
            var card = run.Type();
            Assert.Contains("label Update needed", card);
            Assert.DoesNotContain("model pip", card);
            Assert.Contains("[OpenURL] https://pets.example/my/pet", run.Type("button Download the new version"));

            run.Server.SetAccount(JObject.Parse("{minBuild:'2026-11-11'}"));
            Assert.Contains("model pip shown True", run.Push("pet.look", null, "wait 0.1"));
            Assert.Contains("[Pet] state Unavailable", run.Output);
            run.Server.SetAccount(JObject.Parse("{pipNull:null}"));
            Assert.Contains("[Pet] state Unhatched", run.Push("pet.look", null, "wait 0.1"));
            run.Server.SetAccount(JObject.Parse("{hatched:true}"));
            Assert.Contains("[Pet] state Ready", run.Push("pet.look", null, "wait 0.1"));

            run.Server.Fail("/api/pet/me", 401, 1);
            Assert.Contains("[Pet] state Unlinked", run.Push("pet.look", null, "wait 0.1"));
            Assert.Contains("button Link to Sellalor…", run.Menu());
            run.Quit();
            run.Start();
            Assert.Contains("[Pet] state Unlinked", run.Type("wait 1"));
        }

        // PollOnce alone (no socket: every 60 s): before any success the second failure speaks, after one the
        // first does, each once; the return is said.
        [Fact]
        public void LostConnectionSaidOnceAndBack()
        {
            using var run = Linked();
            run.Quit();
            run.Server.Fail("/api/pet/socket", 0, 1000);
            run.Server.Fail("/api/pet/me", 503, 2);
            run.Start();
            Assert.DoesNotContain("[Pet] says", run.Type("wait 1"));
            var (s, said) = NextPoll(run);
            Assert.InRange(s, 60, 80);
            Assert.Contains("button Sellalor is having trouble: the site has a problem (HTTP 503)", said);
            Assert.Contains("button I can reach Sellalor again.", NextPoll(run).Item2);

            run.Server.Fail("/api/pet/me", 503, 2);
            Assert.Contains("button I lost touch with Sellalor: the site has a problem (HTTP 503)", NextPoll(run).Item2);
            var quiet = NextPoll(run).Item2;
            Assert.DoesNotContain("[Pet] says", quiet);
            Assert.DoesNotContain("button I", quiet);
            Assert.Contains("button I can reach Sellalor again.", NextPoll(run).Item2);
        }

        // OnV1/OnLegacy: without a hello the legacy names act and the v1 ones do not; after a hello the reverse.
        [Fact]
        public void LegacyNamesUntilHello()
        {
            using var run = Linked(hello: false);
            Assert.DoesNotContain("button Hi", run.Push("pet.say", "{text:'Hi'}", "wait 0.1"));
            Assert.Contains("[Pet] away", run.Push("pip:state", "{state:'away'}", "wait 3"));
            Assert.Contains("[Pet] home", run.Push("pip:state", "{state:'back'}", "wait 3"));
            Assert.Contains("button Something new on Sellalor!", run.Push("notify:new", null, "wait 0.1"));
            Assert.Contains("clip happy", run.Push("pip:catch", null, "wait 0.1"));
            foreach (var name in new[] { "pip:look", "pet:revoked", "pet:error" })
            {
                int before = run.Requests("GET /api/pet/me");
                run.Push(name, null, "wait 0.1");
                Assert.Equal(before + 1, run.Requests("GET /api/pet/me"));
            }

            run.Quit();
            run.Server.Hello = true;
            run.Start();
            run.Until("hello: protocol 1");
            Assert.DoesNotContain("button Something new", run.Push("notify:new", null, "wait 0.1"));
            Assert.DoesNotContain("clip happy", run.Push("pip:catch", null, "wait 0.1"));
            Assert.DoesNotContain("[Pet] away", run.Push("pip:state", "{state:'away'}", "wait 3"));
        }

        // pet.say: text cut at 120, ttl held to 3..30 s, only the site's own https links followed.
        [Fact]
        public void SayCutsTextClampsTtlAndKeepsLinksOnTheSite()
        {
            using var run = Linked();
            var cut = run.Push("pet.say", "{text:'" + new string('x', 121) + "',ttl:60}", "wait 28");
            Assert.Contains("button " + new string('x', 119) + "…\n", cut.Replace("\r", ""));
            Assert.DoesNotContain("button x", run.Type("wait 2.5"));

            Assert.Contains("button Short", run.Push("pet.say", "{text:'Short',ttl:1,link:'https://pets.example.evil.test/x'}", "wait 2.5"));
            Assert.Contains("[OpenURL] https://pets.example\n", run.Type("button Short").Replace("\r", ""));
            run.Push("pet.say", "{text:'Plain',link:'http://pets.example/x'}", "wait 0.1");
            Assert.Contains("[OpenURL] https://pets.example\n", run.Type("button Plain").Replace("\r", ""));

            var full = new string('y', 120);
            Assert.Contains("button " + full + "\n", run.Push("pet.say", "{text:'" + full + "',link:'https://shop.pets.example/p'}", "wait 0.1").Replace("\r", ""));
            Assert.Contains("[OpenURL] https://shop.pets.example/p", run.Type("button yyy"));
        }

        // PetLook: a pattern dropped from the next look shows its part again, colours reset, scale does not
        // compound; a look leaving Ready goes back to the default look.
        [Fact]
        public void LookAppliesAndResets()
        {
            using var run = Linked("{look:{key:'a',scale:2,gearHidden:['^Jetpack','^Visor'],materials:{Body:{color:'#FF0000'}}}}");
            var a = run.Type();
            Assert.Contains("scale 2\n", a.Replace("\r", ""));
            Assert.DoesNotContain("Jetpack", a);
            Assert.DoesNotContain("Visor", a);
            Assert.Contains("look Body #FF0000", a);

            run.Server.SetAccount(JObject.Parse("{look:{key:'b',scale:2,gearHidden:['^Visor']}}"));
            var b = run.Push("pet.look", null, "wait 0.1");
            Assert.Contains("[Pet] look applied: b", b);
            Assert.Contains("scale 2\n", b.Replace("\r", ""));
            Assert.Contains("Jetpack", b);
            Assert.DoesNotContain("Visor", b);
            Assert.Contains("look Body #F2CC4C", b);

            run.Server.SetAccount(JObject.Parse("{hatched:false}"));
            var egg = run.Push("pet.look", null, "wait 0.1");
            Assert.Contains("scale 0.85", egg);
            Assert.Contains("parts Body, Head\n", egg.Replace("\r", ""));
        }

        // Strings: the site's locale switches the texts, a failure's detail too; a reply without one keeps it; one
        // the table lacks is English.
        [Fact]
        public void LocaleSwitchesTheTexts()
        {
            using var run = Linked("{locale:'de'}");
            run.Server.Fail("/api/pet/me", 503, 1);
            Assert.Contains("button Ich habe die Verbindung zu Sellalor verloren: die Seite hat ein Problem (HTTP 503)",
                run.Push("pet.look", null, "wait 0.1"));
            Assert.Contains("button Sellalor öffnen", run.Menu());
            run.Server.SetAccount(JObject.Parse("{locale:null}"));
            Assert.Contains("button Sellalor öffnen", run.Push("pet.look", null, "wait 0.1"));
            run.Server.SetAccount(JObject.Parse("{locale:'xx'}"));
            Assert.Contains("button Open Sellalor", run.Push("pet.look", null, "wait 0.1"));
        }
    }
}
