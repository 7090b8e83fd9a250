/*
 * Exercises the driver's refusal rules and error paths against a Rig, which answers the driver's
 * messages, records what was sent and keeps the unit's settings in its Unit table. Each test
 * builds a Rig, sometimes with a model name and a setting such as IR.ENABLED=FALSE, and awaits
 * Registered to get a registered driver. It then calls driver methods and checks two things: the
 * boolean result, and what the rig recorded as sent, as state or as events. Timing tests rely on
 * the driver's 3000 ms command timeout.
 */
namespace BrivoLin.Tests
{
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// The rules and error paths that the driver's jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public async Task AnEncoderRefusesDecoderCommandsWithoutSending()
        {
            // The E4100 model makes the rig report an encoder, so every decoder-only call below
            // must return false.
            var rig = await new Rig("E4100").Registered();

            Assert.True(rig.Last<DeviceEventArgs>().IsEncoder);
            Assert.False(await rig.Driver.SendCecCommand("4004"));
            Assert.False(await rig.Driver.SetOsdText("Hello"));
            Assert.False(await rig.Driver.SetHostIpAddress("127.0.0.5"));
            Assert.False(await rig.Driver.ActivateVideoWall(2, 2, 1, 1));
            Assert.False(await rig.Driver.DeactivateVideoWall());
            // Only the registration queries may appear in Sent, which proves that no refused call
            // reached the unit.
            Assert.All(rig.Sent, message => Assert.Contains("QUERY.", message));
        }

        [Fact]
        public async Task IrAndGpioOutRulesRefuseWithoutSending()
        {
            // With the default rig, pin 2 is refused as well as pins 0 and 3, while the
            // IR-disabled rig below accepts pin 2.
            var irOn = await new Rig().Registered();
            Assert.False(await irOn.Driver.SetGpioOut(2, true));
            Assert.False(await irOn.Driver.SetGpioOut(0, true));
            Assert.False(await irOn.Driver.SetGpioOut(3, true));
            Assert.Equal(0, irOn.SentCount("&UNIT.GPIO_OUT"));

            var irOff = await new Rig("D4100", "IR.ENABLED=FALSE").Registered();
            Assert.False(await irOff.Driver.SendIr("0000"));
            Assert.Equal(0, irOff.SentCount("UNIT.IR_SEND"));
            Assert.True(await irOff.Driver.SetGpioOut(2, true));
        }

        [Fact]
        public async Task SetHostIpAddressRefusesAllButAnIpv4HostAddress()
        {
            var rig = await new Rig().Registered();

            // A non-address, an IPv6 loopback, and the all-zeros and broadcast IPv4 addresses are
            // each refused.
            foreach (var address in new[] { "not an address", "::1", "0.0.0.0", "255.255.255.255" })
                Assert.False(await rig.Driver.SetHostIpAddress(address));

            Assert.Equal(0, rig.SentCount("STREAM.HOST"));
        }

        [Fact]
        public async Task VideoWallNeedsEnablingAndIsClampedToSixteen()
        {
            var disabled = await new Rig("D4100", "VW.ENABLED=FALSE").Registered();
            Assert.False(await disabled.Driver.ActivateVideoWall(2, 2, 1, 1));
            Assert.False(await disabled.Driver.DeactivateVideoWall());
            Assert.Equal(0, disabled.SentCount("VW."));

            var rig = await new Rig().Registered();
            // Worked example: 0 is raised to 1 and 20 is cut to 16, so the unit ends with columns
            // 1, rows 16, column 1 and row 16.
            Assert.True(await rig.Driver.ActivateVideoWall(0, 20, 0, 20));
            Assert.Equal(new[] { "1", "16", "1", "16" },
                new[] { "VW.MAX_COLUMNS", "VW.MAX_ROWS", "VW.COLUMN", "VW.ROW" }.Select(key => rig.Unit[key]));
        }

        [Fact]
        public async Task ABadCommandFailsAtOnceAndNoReplyFailsAfterTheTimeout()
        {
            var rig = await new Rig().Registered();

            var watch = Stopwatch.StartNew();
            // This call returns false without waiting for a reply, as the elapsed-time check below
            // shows.
            Assert.False(await rig.Driver.SendCecCommand("a=b"));
            // A caller that blocks right after a refused command must still get the next ack.
#pragma warning disable xUnit1031
            Assert.True(rig.Driver.SendIr("0000").Result);
#pragma warning restore xUnit1031
            // Below the 3000 ms command timeout, with room for a loaded machine.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2500);

            // An empty reply list leaves the command unanswered, so it must wait out the timeout,
            // which takes at least 2900 ms.
            rig.Reply = _ => new string[0];
            watch.Restart();
            Assert.False(await rig.Driver.SendCecCommand("4004"));
            Assert.InRange(watch.ElapsedMilliseconds, 2900, 10000);
        }

        [Fact]
        public async Task RepliesInPiecesOrTogetherAreEachParsedOnce()
        {
            var rig = new Rig();
            // The first piece holds two whole replies and the start of a third, and the second
            // piece ends it, so exactly three IR events must follow, in order.
            rig.Reply = message => message.Contains("QUERY.ALL")
                ? new[]
                {
                    "QUERY.ALL=TRUE&IR.ENABLED=TRUE&API.STATUS=SUCCESS_QUERY\n" +
                    "QUERY.ALL=TRUE&IR.ENABLED=FALSE&API.STATUS=SUCCESS_QUERY\nQUERY.ALL=TRUE&IR.ENA",
                    "BLED=TRUE&API.STATUS=SUCCESS_QUERY\n"
                }
                : message.Contains("GPIO_OUT1=TRUE") ? new[] { "&API.STATUS=SUCCESS\n" } : new string[0];

            rig.Driver.Register();
            // Until polls the condition and returns whether it became true, so reaching
            // QUERY.AUDIO_INFO marks registration's query pass as done.
            Assert.True(await Rig.Until(() => rig.SentCount("QUERY.AUDIO_INFO") == 1));
            Assert.True(await rig.Driver.SetGpioOut(1, true));

            Assert.Equal(new[] { true, false, true }, rig.Events.OfType<IrEventArgs>().Select(e => e.Enabled));
        }

        [Fact]
        public async Task UnitReportsOfNoTimingAndStaticAddressing()
        {
            var rig = await new Rig().Registered();
            rig.Unit["VIDEO.TIMING"] = "Not Available";
            rig.Unit["IP.MODE"] = "STATIC";

            // Registering again makes the driver query the changed unit values, so fresh events
            // carry the new timing and addressing.
            rig.Driver.Unregister();
            rig.Driver.Register();
            Assert.True(await Rig.Until(() => rig.Last<VideoTimingEventArgs>().VideoSignalPresent == false));
            Assert.True(await Rig.Until(() => rig.Last<IpEventArgs>().DhcpMode == DhcpModes.Static));

            // With no timing, resolution and refresh are zero and the signal type is empty, yet
            // the HDCP fields are still reported.
            var timing = rig.Last<VideoTimingEventArgs>();
            Assert.Equal(new[] { 0, 0, 0 }, new[] { timing.HorizontalResolution, timing.VerticalResolution, timing.RefreshRate });
            Assert.Equal("", timing.SignalType);
            Assert.True(timing.HdcpPresent);
            Assert.Equal("HDCP22", timing.HdcpType);
            Assert.Equal("127.0.0.3", rig.Last<IpEventArgs>().Address);
        }
    }
}
