using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Pip.Tests
{
    public class ProbeTests
    {
        // Where a model's visible parts are on the desktop, and its clip.
        static (int x, int y, string clip) Spot(string screen, string model)
        {
            var m = Regex.Match(screen, $@"model {model} shown True clip (\w*) at .*\n\s+on screen \((-?\d+), (-?\d+)\)");
            Assert.True(m.Success, screen);
            return (int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), m.Groups[1].Value);
        }

        // Job 20: the probe's two pets (the second from -probe2Model) walk on their own, sleep and wake
        // together with the frame rate, and one can be picked up, carried and dropped.
        [Fact]
        public void TwoPetsWalkSleepWakeAndCanBeCarried()
        {
            using var run = new PetRun();
            run.Start("-probe2 -sleepAfter 30 -probe2Model \"" + Path.Combine(AppContext.BaseDirectory, "Resources/nox.glb") + "\"");
            var first = run.Type("wait 1");
            Assert.Contains("pets: pip-1 + nox", first);
            // By 20 s each has made exactly one walk of 150 to 400 px.
            var later = run.Type("wait 19");
            Assert.InRange(Math.Abs(Spot(later, "pip").x - Spot(first, "pip").x), 140, 410);
            Assert.InRange(Math.Abs(Spot(later, "nox").x - Spot(first, "nox").x), 140, 410);

            var asleep = run.Type("wait 16");
            Assert.Matches(@"clickThrough \w+ fps 10\n", asleep);
            Assert.Equal(("sleep", "sleep"), (Spot(asleep, "pip").clip, Spot(asleep, "nox").clip));

            // The cursor coming to a sleeping pet wakes both; the other plays wake while this one is carried.
            var (x, y, _) = Spot(asleep, "pip");
            var carried = run.Type($"move {x + 60} {y + 100}", "down left", $"move {x + 160} {y + 150}", $"move {x + 360} {y + 300}");
            Assert.Matches(@"clickThrough \w+ fps 60\n", carried);
            Assert.Equal("wake", Spot(carried, "nox").clip);
            Assert.Equal((x + 300, y + 200, "fly"), Spot(carried, "pip"));
            Assert.Equal((x + 300, y + 200, "happy"), Spot(run.Type("up left", "wait 0.2"), "pip"));
        }
    }
}
