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
    }
}
