using System.IO;
using Xunit;
using static Pip.Tests.StartTests;

namespace Pip.Tests
{
    public class TouchTests
    {
        // Tap counting: three taps make a triple only within 0.65 s of the first, and a fourth tap
        // right after a triple starts a new run.
        [Fact]
        public void TripleTapNeedsThreeTapsInTheWindowAndResetsAfter()
        {
            using var run = new PetRun();
            run.Start();
            run.Type("wait 3", "move 1714 150");
            // Taps 0.33 s apart: the third comes 0.67 s after the first, so it is a single tap again.
            var slow = run.Type("click left", "wait 0.3", "click left", "wait 0.3", "click left", "wait 0.4");
            Assert.DoesNotContain("texture confetti", slow);
            Assert.Equal(4, Count(slow, Heart));

            // Taps 0.28 s apart make a triple; the fourth, 0.03 s later, is a single.
            run.Type("wait 2");
            var fast = run.Type("click left", "wait 0.25", "click left", "wait 0.25", "click left", "click left", "wait 0.4");
            Assert.Equal(1, Count(fast, "texture confetti"));
            Assert.Equal(1, Count(fast, "texture sparkle"));
            Assert.Equal(7, Count(fast, Heart));
        }

        // Stroke turns: five direction changes within 1.6 s pet it; moves under 3 px are skipped and
        // turns spread wider do not count together; after a stroke the next waits out 3 s.
        [Fact]
        public void StrokeNeedsFiveQuickTurnsAndRestsBetween()
        {
            using var run = new PetRun();
            run.Start();
            run.Type("wait 3", "move 1720 200", "wait 2");
            var slow = run.Type("move 1680 200", "wait 0.42", "move 1720 200", "wait 0.42", "move 1680 200",
                "wait 0.42", "move 1720 200", "wait 0.42", "move 1680 200", "wait 0.3");
            Assert.Equal(0, Count(slow, Heart));

            run.Type("wait 2");
            var jitter = run.Type("move 1720 200", "move 1680 200", "move 1720 200", "move 1680 200",
                "move 1682 200", "move 1680 200", "move 1682 200", "wait 0.3");
            Assert.Equal(0, Count(jitter, Heart));
            var petted = run.Type("move 1720 200", "wait 0.3");
            Assert.Contains("clip petted", petted);
            Assert.Equal(3, Count(petted, Heart));

            var cooling = run.Type("move 1680 200", "move 1720 200", "move 1680 200", "move 1720 200",
                "move 1680 200", "move 1720 200", "wait 0.3");
            Assert.Equal(3, Count(cooling, Heart));
            run.Type("wait 3");
            var again = run.Type("move 1680 200", "move 1720 200", "move 1680 200", "move 1720 200",
                "move 1680 200", "wait 0.3");
            Assert.Equal(3, Count(again, Heart));
        }

        // Sleep timing: a cursor move of 1 px is no movement; in Sleep mode moving the cursor neither
        // wakes it nor keeps it awake, only a touch does.
        [Fact]
        public void SleepFollowsCursorIdleOrTouchesInSleepMode()
        {
            using var run = new PetRun();
            run.Start("-sleepAfter 5");
            run.Type("wait 1", "move 1000 500", "wait 2", "move 1001 500", "wait 2", "move 1000 500");
            Assert.Matches(@"fps 10\s+model", run.Type("wait 1.2"));
            Assert.Matches(@"fps 10\s+model", run.Type("move 1001 500"));
            Assert.Matches(@"fps 60\s+model", run.Type("move 1714 200"));

            run.Type("click right", "wait 0.5", "button Mode", "wait 0.2", "button Sleep", "wait 0.2");
            Assert.Matches(@"fps 10\s+model", run.Type("move 1000 500", "wait 1", "move 1714 200"));
            Assert.Matches(@"fps 60\s+model", run.Type("click left", "wait 0.5"));
            var moving = run.Type("move 1000 500", "wait 1", "move 1100 500", "wait 1", "move 1000 500", "wait 1",
                "move 1100 500", "wait 1", "move 1000 500", "wait 1");
            Assert.Contains("[P0] sleep (fps 10)", moving);
            Assert.Matches(@"fps 10\s+model", moving);
        }

        // The off-screen guard: a window whose centre is on any monitor stays, even hanging over an
        // edge; it does not act while the window is held; let go off every monitor, it flies home.
        [Fact]
        public void OffScreenGuardGoesByTheWindowCentre()
        {
            using var run = new PetRun();
            run.Start(monitors: "0,0,1920,1080;1920,0,1920,1080");
            run.Type("wait 3", "move 1714 120", "down left", "move 2714 120", "move 3794 120", "up left");
            Assert.Contains("window at (3640, 64)", run.Type("wait 4.5"));
            var held = run.Type("down left", "move 3894 120", "wait 4");
            Assert.Contains("window at (3740, 64)", held);
            Assert.DoesNotContain("off every monitor", held);
            var home = run.Type("up left", "wait 6");
            Assert.Contains("[Pet] off every monitor at (3740, 64): flying back to (1560, 64)", home);
            Assert.Contains("window at (1560, 64)", home);
        }

        // A walker dropped in the air falls to the floor of the monitor its centre is on: here a raised
        // second monitor, though its left edge is over the first.
        [Fact]
        public void DroppedWalkerFallsToTheFloorOfItsMonitor()
        {
            using var run = new PetRun();
            File.WriteAllText(Path.Combine(run.Data, "prefs.json"), "{\"strings\":{\"sellalor.pet.character\":\"nox\"}}");
            run.Start(monitors: "0,0,1920,1080;1920,300,1920,1080");
            run.Type("wait 3", "move 1714 120", "down left", "move 1800 400", "move 1954 756", "up left");
            var landed = run.Type("wait 2");
            Assert.Contains("window at (1800, 364)", landed);
            Assert.Contains("clip happy", landed);
        }
    }
}
