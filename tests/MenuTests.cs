using System;
using System.IO;
using System.Linq;
using DordaRia.Desktop;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pip.Tests
{
    public class MenuTests
    {
        // Sets a remembered pref (section "strings" or "ints") before a start.
        static void Remember(PetRun run, string section, string key, JToken value)
        {
            var file = Path.Combine(run.Data, "prefs.json");
            var prefs = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            prefs[section] = prefs[section] ?? new JObject();
            prefs[section][key] = value;
            File.WriteAllText(file, prefs.ToString());
        }

        // The site says the texts; a hello after them marks when they have been handled.
        static string Say(PetRun run, params string[] texts)
        {
            foreach (var t in texts) run.Server.Push("pet.say", new JObject { ["text"] = t });
            run.Server.Push("pet.hello", new JObject { ["protocol"] = 1 });
            return run.Until("[Pet] hello");
        }

        // Job 7: the menu's rows, each run as a person picks it.
        [Fact]
        public void MenuRowsDoWhatTheySay()
        {
            using var run = new PetRun();
            Remember(run, "strings", "sellalor.pet.character", "nox");
            run.Start();
            run.Type("wait 1.5");
            var menu = run.Menu();
            Assert.Contains("button Mode  ›", menu);
            Assert.Contains("button Pet  ›", menu);
            Assert.DoesNotContain("button Hide", menu);
            Assert.Contains("button ● Send usage statistics", menu);
            var pets = run.Type("button Pet");
            Assert.DoesNotContain("Error:", pets);   // a branch opens without upsetting the layout
            Assert.Contains("button Pip", pets);
            Assert.Contains("button ● Nox", pets);
            Assert.Contains("model pip shown True", run.Type("button Pip", "wait 0.5"));
            Assert.Contains("[OpenURL] https://pets.example", run.Menu("button Open Sellalor"));
            run.Menu("button Send usage statistics");
            run.Menu("button Update automatically");
            run.Menu("button Start at login");
            Assert.True(File.Exists(Path.Combine(run.Data, "Library/LaunchAgents/com.sellalor.pip.plist")));
            run.Menu("button Mode", "button Keep the computer awake");
            menu = run.Menu();
            Assert.Contains("button Send usage statistics", menu);
            Assert.DoesNotContain("● Send usage", menu);
            Assert.Contains("button ● Update automatically", menu);
            Assert.Contains("button ● Start at login", menu);
            Assert.Contains("button ● Keep the computer awake", run.Type("button Mode"));
            var about = run.Type("button Back", "button About Pip");
            Assert.Contains("label About Pip", about);
            Assert.Contains("label Version 1.0.0", about);
            run.Type("button Close");
            Assert.NotNull(Record.Exception(() => run.Menu("button Quit")));
            Assert.EndsWith("== button Quit", run.Output.TrimEnd());
        }

        // Job 8: Sleep mode sleeps until a touch, Focus keeps quiet and holds bubbles until it ends, Hidden hides.
        [Fact]
        public void ModesActOnThePet()
        {
            using var run = new PetRun();
            run.Start();
            run.Type("wait 1.5");
            run.Link();
            var asleep = run.Menu("button Mode", "button Sleep", "wait 0.5");
            Assert.Contains("fps 10", asleep);
            Assert.Contains("clip sleep", asleep);
            Assert.Contains("clip sleep", run.Type("move 1500 500", "move 1714 120", "wait 1"));
            var tapped = run.Type("click left", "wait 0.3");
            Assert.Contains("fps 60", tapped);
            Assert.Contains("clip wave", tapped);

            run.Menu("button Mode", "button Focus", "wait 2");
            var focus = Say(run, "Hello from the site");
            Assert.DoesNotContain("Hello from the site", focus);
            Assert.DoesNotContain("clip wave", focus);
            Assert.Contains("button Hello from the site", run.Menu("button Mode", "button Active"));
            run.Quit();

            Remember(run, "strings", "sellalor.pet.mode", "Hidden");
            run.Start();
            var hidden = run.Type("wait 1.5");
            Assert.DoesNotContain("model pip", hidden);
            Assert.Contains("clickThrough True", hidden);
        }

        // Job 18: a quiet reminder to link after about 10 s, at most once per 18 min; to hatch once linked.
        [Fact]
        public void NudgesToLinkThenToHatch()
        {
            using var run = new PetRun();
            run.Server.SetAccount(new JObject { ["hatched"] = false });
            run.Start("-sleepAfter 5000");
            Assert.DoesNotContain("Link me", run.Type("wait 9"));
            Assert.Contains("button Link me to Sellalor? Click me.", run.Type("wait 1.5"));
            // Printed every 10 s, so a 12 s bubble between t=23 and t=1083 would be seen.
            run.Type("wait 12.5");
            Assert.DoesNotContain("Link me", run.Type(Enumerable.Range(0, 106).SelectMany(_ => new[] { "wait 10", "print" }).ToArray()));
            Assert.Contains("label Link your pet", run.Type("wait 8", "button Link me to Sellalor? Click me.", "wait 0.5"));
            Assert.True(run.Server.Confirm((string)run.Server.Received()["codes"]["pet"]));
            Assert.Contains("state Unhatched", run.Type("wait 3.5"));
            run.Quit();
            run.Start();
            Assert.Contains("button Your egg is waiting on Sellalor!", run.Type("wait 11"));
        }

        // Job 19: keep awake from the menu: a ring counts the last 10 of 240 still seconds, then the cursor is nudged.
        [Fact]
        public void KeepAwakeCountsDownAndNudges()
        {
            using var run = new PetRun();
            run.Start();
            run.Type("wait 1.5");
            run.Menu("button Mode", "button Keep the computer awake", "move 100 100");
            Assert.DoesNotContain("texture 32x32", run.Type("wait 229"));
            var ring = run.Type("wait 6");
            Assert.Equal(31, ring.Split("texture 32x32 #FFFFFF").Length - 1);
            Assert.Contains("fps 10", ring);
            // The nudge moved the cursor and back (no plea for access) and woke the sleeping pet.
            var nudged = run.Type("wait 5.1");
            Assert.DoesNotContain("texture 32x32", nudged);
            Assert.DoesNotContain("Accessibility", nudged);
            Assert.Contains("fps 60", nudged);

            run.Menu("button Mode", "button Keep the computer awake", "move 100 100");
            Assert.DoesNotContain("texture 32x32", run.Type("wait 235"));
            Assert.Contains("fps 10", run.Type("wait 15"));
        }

        // Rule: PetMenu's rows follow the state: unlinked, hub linking, hub linked (tester: pet choice;
        // its pet token links the pet), and a newer version known.
        [Fact]
        public void MenuRowsFollowTheState()
        {
            using var run = new PetRun();
            run.Server.SetLatest(new JObject { ["version"] = "1.2.0" });
            run.Server.SetHub("ann@example.com", true, "hub-pet-token");
            run.Start();
            run.Type("wait 1.5");
            var unlinked = run.Menu();
            Assert.Contains("button Link to Sellalor…", unlinked);
            Assert.DoesNotContain("Stay on the desktop", unlinked);
            Assert.DoesNotContain("button Pet", unlinked);
            Assert.DoesNotContain("Update to", unlinked);
            run.Type("button Sign in to the hub…", "wait 0.5");
            var code = (string)run.Server.Received()["codes"]["hub"];
            Assert.Contains("button Hub sign-in code: " + code, run.Menu());
            run.Server.Confirm(code);
            run.Type("button Hub sign-in code", "wait 3.5");
            var linked = run.Menu("wait 30");
            Assert.Contains("button Signed in as ann@example.com (disabled)", linked);
            Assert.Contains("button Sign out of the hub", linked);
            Assert.Contains("button Pet  ›", linked);
            Assert.Contains("button Unlink from Sellalor", linked);
            Assert.Contains("button Stay on the desktop while I play", linked);
            Assert.Contains("button Update to 1.2.0", linked);
        }

        // Rule: a chosen mode is remembered across a restart.
        [Fact]
        public void ChosenModeIsRememberedOnRestart()
        {
            using var run = new PetRun();
            run.Start();
            run.Type("wait 1.5");
            run.Menu("button Mode", "button Sleep");
            run.Quit();
            run.Start();
            var again = run.Type("wait 3");
            Assert.Contains("fps 10", again);
            Assert.Contains("clip sleep", again);
            Assert.Contains("button ● Sleep", run.Menu("button Mode"));
        }

        // Rule: Strings fall back to English for a key a locale lacks, and to the key itself; the server's
        // locale is taken only when the table has it.
        [Fact]
        public void StringsFallBack()
        {
            // A table of its own in which German lacks one key; nothing else in this process reads Strings.
            var folder = Path.Combine(Path.GetTempPath(), "pip-strings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "petdesk-strings.json"), @"{""entries"": [
                {""key"": ""petdesk.quit"", ""values"": {""en"": ""Quit"", ""de"": ""Beenden""}},
                {""key"": ""petdesk.menu.mode"", ""values"": {""en"": ""Mode""}}]}");
            Environment.SetEnvironmentVariable("PIP_RESOURCES", folder);
            var system = Strings.Locale;
            Strings.SetServerLocale("de");
            Assert.Equal("Beenden", Strings.T("quit"));
            Assert.Equal("Mode", Strings.T("menu.mode"));
            Assert.Equal("no.such.key", Strings.T("no.such.key"));
            Strings.SetServerLocale("fr");
            Assert.Equal(system, Strings.Locale);
            Environment.SetEnvironmentVariable("PIP_RESOURCES", null);
        }

        // Rule: nudges wait while a mode other than Active is on and come once it is back; Focus holds
        // bubbles, and several held ones come out as one count.
        [Fact]
        public void BubblesWaitForTheMode()
        {
            using var run = new PetRun();
            run.Start();
            run.Menu("button Mode", "button Calm");
            Assert.DoesNotContain("Link me", run.Type("wait 12"));
            Assert.Contains("button Link me to Sellalor? Click me.", run.Menu("button Mode", "button Active", "wait 0.1"));
            run.Type("wait 12");
            run.Link();
            run.Menu("button Mode", "button Focus");
            Assert.DoesNotContain("button Two", Say(run, "One", "Two"));
            var after = run.Menu("button Mode", "button Active");
            Assert.Contains("button 2 new things on Sellalor!", after);
            Assert.Contains("[OpenURL] https://pets.example", run.Type("button 2 new things"));
        }

        // Rule: the keep-awake row turns every kind of nudging off when any is on; turning autostart
        // off in the menu is a choice the first link keeps.
        [Fact]
        public void SwitchesKeepTheChoice()
        {
            using var run = new PetRun();
            Remember(run, "ints", "sellalor.pet.nosleepKeys", 1);
            run.Start();
            run.Type("wait 1.5");
            Assert.Contains("button ● Keep the computer awake", run.Menu("button Mode"));
            run.Type("button Keep the computer awake");
            Assert.Contains("button Keep the computer awake", run.Menu("button Mode"));
            var plist = Path.Combine(run.Data, "Library/LaunchAgents/com.sellalor.pip.plist");
            run.Menu("button Start at login");
            Assert.True(File.Exists(plist));
            run.Menu("button Start at login");
            run.Link();
            Assert.False(File.Exists(plist));
        }
    }
}
