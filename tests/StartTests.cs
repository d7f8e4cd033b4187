using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pip.Tests
{
    public class StartTests
    {
        // Job 1: the window is sized and placed at the start spot, the bundled model is loaded and
        // framed, and a wave comes a second later; a saved spot is restored on the next start.
        [Fact]
        public void StartsAtTheStartSpotAndWaves()
        {
            using var run = new PetRun();
            run.Start();
            var early = run.Type("wait 0.5");
            Assert.Contains("window at (1560, 64) size (320, 320)", early);
            Assert.Contains("[P0] model loaded: pip", early);
            Assert.Matches(@"model pip shown True clip idle", early);
            Assert.Matches(@"model pip shown True clip wave", run.Type("wait 1"));

            // Dragged elsewhere and left still, the spot is kept for the next start.
            run.Type("move 1714 120", "down left", "move 1514 320", "move 1314 520", "up left", "wait 3");
            run.Quit();
            run.Start();
            Assert.Contains("window at (1160, 464) size (320, 320)", run.Type("wait 0.5"));
        }

        // Job 2: a head tap waves and wiggles, a body tap hops happily, each with one heart; a double
        // tap adds a sparkle, a triple the flourish with confetti, a star and hearts; a tap wakes a sleeper.
        [Fact]
        public void TapsReactAndWakeTheSleeper()
        {
            using var run = new PetRun();
            run.Start("-headFollow 0 -sleepAfter 5");
            var rest = Box(run.Type("wait 3", "move 1714 260"));
            var head = run.Type("click left", "wait 0.2");
            Assert.Contains("clip wave", head);
            Assert.Equal(1, Count(head, Heart));
            Assert.True(Box(head)[1] < rest[1] - 2, "the wiggle tilts the body");

            run.Type("wait 2", "move 1714 120");
            var body = run.Type("click left", "wait 0.2");
            Assert.Contains("clip happy", body);
            Assert.Equal(1, Count(body, Heart));
            Assert.True(Box(body)[1] > rest[1] + 5, "the hop lifts the body");

            run.Type("wait 2");
            var twice = run.Type("click left", "wait 0.1", "click left", "wait 0.4");
            Assert.Equal(3, Count(twice, Heart));
            Assert.Contains("texture sparkle", twice);
            var thrice = run.Type("click left", "wait 0.4");
            Assert.Contains("clip spot_rare", thrice);
            Assert.Contains("texture confetti", thrice);
            Assert.Contains("texture star", thrice);
            Assert.Equal(6, Count(thrice, Heart));

            // Left alone it falls asleep; a tap (no cursor movement) wakes it and it stays awake.
            Assert.Matches(@"fps 10\s+model", run.Type("wait 6"));
            var woken = run.Type("click left", "wait 1");
            Assert.Contains("[P0] wake (fps 60)", woken);
            Assert.Matches(@"fps 60\s+model", woken);
        }

        // Job 3: stroking the pet (no button) makes it petted with hearts, and it counts as a touch in the
        // usage report the next start sends.
        [Fact]
        public void StrokingPetsItAndCountsATouch()
        {
            using var run = new PetRun();
            run.Start();
            run.Type("wait 3", "move 1700 200");
            var s = run.Type("move 1740 200", "move 1700 200", "move 1740 200", "move 1700 200", "move 1740 200", "wait 0.4");
            Assert.Contains("clip petted", s);
            Assert.Equal(3, Count(s, Heart));
            run.Quit();
            run.Start();
            run.Type("wait 1");
            Assert.Equal(1, (int)run.Server.Received()["usage"].Single()["taps"]);
        }

        // Job 4: a walker dragged up and dropped falls to the floor; the spot is saved once it is still;
        // dragged off every monitor it comes back to the default spot.
        [Fact]
        public void DraggedWalkerFallsIsSavedAndComesBackFromOffScreen()
        {
            using var run = new PetRun();
            File.WriteAllText(Path.Combine(run.Data, "prefs.json"), "{\"strings\":{\"sellalor.pet.character\":\"nox\"}}");
            run.Start();
            Assert.Contains("window at (1160, 464)", run.Type("wait 3", "move 1714 120", "down left", "move 1514 320", "move 1314 520"));
            var y = int.Parse(Regex.Match(run.Type("up left", "wait 0.3"), @"window at \(1160, (\d+)\)").Groups[1].Value);
            Assert.InRange(y, 65, 463);
            Assert.Contains("window at (1160, 64)", run.Type("wait 1.2"));
            Assert.DoesNotContain("sellalor.pet.x", File.ReadAllText(Path.Combine(run.Data, "prefs.json")));
            run.Type("wait 2");
            var prefs = JObject.Parse(File.ReadAllText(Path.Combine(run.Data, "prefs.json")));
            Assert.Equal(1160f, (float)prefs["floats"]["sellalor.pet.x"]);
            Assert.Equal(64f, (float)prefs["floats"]["sellalor.pet.y"]);

            run.Type("move 1314 120", "down left", "move 614 120", "move -186 120", "up left");
            var back = run.Type("wait 6");
            Assert.Contains("[Pet] off every monitor at (-340, 64): flying back to (1560, 64)", back);
            Assert.Contains("window at (1560, 64)", back);
        }

        // Job 5: with no cursor movement it sleeps after -sleepAfter seconds at the lower frame rate, and
        // movement wakes it; after a sleep of over ten minutes the wake is a happy one.
        [Fact]
        public void SleepsWhenLeftAloneAndWakesOnMovement()
        {
            using var run = new PetRun();
            run.Start("-sleepAfter 5");
            run.Type("wait 2", "move 1000 500");
            Assert.Matches(@"fps 60\s+model", run.Type("wait 4"));
            var asleep = run.Type("wait 1.5");
            Assert.Contains("[P0] sleep (fps 10)", asleep);
            Assert.Matches(@"fps 10\s+model pip shown True clip sleep", asleep);
            Assert.Matches(@"fps 60\s+model pip shown True clip wave", run.Type("move 1000 600"));
            Assert.Matches(@"fps 10\s+model", run.Type("wait 700"));
            Assert.Matches(@"fps 60\s+model pip shown True clip happy", run.Type("move 1000 500"));
        }

        // Job 6: the head leans towards the cursor, and back to rest after the body rocks; a right click
        // on the pet opens the menu.
        [Fact]
        public void HeadFollowsTheCursorAndRightClickOpensTheMenu()
        {
            using var run = new PetRun();
            run.Start();
            var left = run.Type("wait 2", "move 1200 200", "wait 1");
            var right = run.Type("move 1910 200", "wait 1");
            Assert.Contains("turned Head", left);
            Assert.True(Box(left)[0] < Box(right)[0] - 4, "the head turns to the cursor's side");
            // After a head tap's wiggle the turn is not stacked: the head stays under the cursor, so a
            // second tap on the same spot is taken again.
            var rest = Box(run.Type("move 1714 260", "wait 1"));
            run.Type("click left", "wait 3");
            var again = run.Type("click left", "wait 0.2");
            Assert.Contains("clip wave", again);
            Assert.Equal(1, Count(again, Heart));
            Assert.InRange(Box(run.Type("wait 3"))[2], rest[2] - 3, rest[2] + 3);
            var menu = run.Type("move 1714 200", "click right", "wait 0.5");
            Assert.Contains("button Mode", menu);
            Assert.Contains("button Quit", menu);
        }

        internal const string Heart = "texture 64x64 #FF5C8A";

        internal static int Count(string s, string what) => Regex.Matches(s, Regex.Escape(what)).Count;

        // The last "on screen (x0, y0)-(x1, y1)" printed: where the model is on the desktop.
        internal static float[] Box(string s)
        {
            var m = Regex.Matches(s, @"on screen \((-?\d+), (-?\d+)\)-\((-?\d+), (-?\d+)\)").Last();
            return m.Groups.Values.Skip(1).Select(g => float.Parse(g.Value)).ToArray();
        }
    }
}
