using Newtonsoft.Json.Linq;
using Xunit;

namespace Pip.Tests
{
    public class UsageTests
    {
        static JArray Reports(PetRun run) => (JArray)run.Server.Received()["usage"];

        // Job 17: an hourly report with taps and awake minutes; one that fails is kept and sent on the next
        // start; switching reports off forgets what was counted.
        [Fact]
        public void HourlyReportIsKeptOnFailureAndForgottenWhenOff()
        {
            using var run = new PetRun();
            run.Start("-sleepAfter 4000");
            run.Server.Fail("/api/pet/usage", 500, 1);
            run.Type("wait 1", "move 1714 120", "click left", "wait 3580");
            Assert.Equal(0, run.Requests("POST /api/pet/usage"));
            run.Type("wait 20");
            Assert.Equal(1, run.Requests("POST /api/pet/usage"));
            Assert.Empty(Reports(run));
            run.Quit();

            run.Start();
            run.Type("wait 1");
            var sent = Assert.Single(Reports(run));
            Assert.Equal((1, 60, 60), ((int)sent["taps"], (int)sent["awakeMin"], (int)sent["periodMin"]));

            run.Type("move 1714 120", "click left", "wait 1");
            foreach (var _ in "ab")
                run.Menu("button Send usage statistics", "wait 0.5");
            run.Quit();
            run.Start();
            run.Type("wait 1");
            Assert.Single(Reports(run));
        }

        // Usage: a period with no touches and under a minute awake is not reported; a minute awake or one
        // touch is; a 4xx answer is not kept, a cut connection is, for the next start.
        [Fact]
        public void QuietPeriodsAreDroppedAndOnlyServerTroubleIsKept()
        {
            using var run = new PetRun();
            run.Start("-sleepAfter 45");
            run.Type("wait 3610");
            Assert.Equal(0, run.Requests("POST /api/pet/usage"));

            run.Server.Fail("/api/pet/usage", 400, 1);
            var refused = run.Type("move 500 500", "wait 40", "move 600 600", "wait 3560");
            Assert.Contains("[Pet] usage report refused: 400", refused);

            run.Server.Fail("/api/pet/usage", 0, 1);
            run.Type("move 1714 120", "click left", "wait 3600");
            Assert.Equal(2, run.Requests("POST /api/pet/usage"));
            Assert.Empty(Reports(run));
            run.Quit();

            run.Start();
            run.Type("wait 1");
            var kept = Assert.Single(Reports(run));
            Assert.Equal((1, 1), ((int)kept["taps"], (int)kept["awakeMin"]));
        }
    }
}
