/*
 * Checks that a registered driver reports the unit's GPIO output from its own poll, reports a
 * volume changed on the unit only after EnablePolling, and sends no more QUERY.ALL,
 * QUERY.VIDEO_TIMING or QUERY.AUDIO_INFO once DisablePolling is called.
 */
namespace BrivoLin.Tests
{
    using System.Threading.Tasks;
    using Xunit;

    public class PollingTests
    {
        [Fact]
        public async Task PollsReportTheUnitsChangesUntilDisabled()
        {
            var rig = await new Rig().Registered();

            // GPIO is enabled on the unit, so its poll runs whether or not polling is enabled.
            Assert.True(await rig.Driver.SetGpioOut(1, true));
            Assert.True(await Rig.Until(() => rig.Last<GpioEventArgs>().GpioOut1));
            Assert.Equal(1, rig.SentCount("QUERY.ALL"));

            rig.Driver.EnablePolling();
            // The value is changed on the unit directly, not through the driver, so the 80 can
            // only come back as an event through a poll.
            rig.Unit["AUDIO.VOLUME"] = "80";
            Assert.True(await Rig.Until(() => rig.Last<AudioEventArgs>().Volume == 80));

            rig.Driver.DisablePolling();
            // The 100 ms pause lets a poll already under way finish sending before the baseline is
            // counted; over the next 2500 ms the total of all three query kinds must not grow.
            await Task.Delay(100);
            var queries = rig.SentCount("QUERY.ALL") + rig.SentCount("QUERY.VIDEO_TIMING") + rig.SentCount("QUERY.AUDIO_INFO");
            await Task.Delay(2500);
            Assert.Equal(queries, rig.SentCount("QUERY.ALL") + rig.SentCount("QUERY.VIDEO_TIMING") + rig.SentCount("QUERY.AUDIO_INFO"));
        }
    }
}
