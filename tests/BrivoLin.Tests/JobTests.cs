namespace BrivoLin.Tests
{
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// One test a job of the driver, against the stand-in unit.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public async Task RegisterReportsTheUnitsStateAsEvents()
        {
            var rig = await new Rig().Registered();

            Assert.Equal("D4100", rig.Last<DeviceEventArgs>().Model);
            Assert.Equal("127.0.0.2", rig.Last<IpEventArgs>().Address);
            Assert.True(rig.Last<IrEventArgs>().Enabled);
            Assert.True(rig.Last<GpioEventArgs>().Enabled);
            Assert.Equal(50u, rig.Last<AudioEventArgs>().Volume);
            Assert.Equal("48000", rig.Last<AudioInfoEventArgs>().SampleFreq);
            Assert.Equal(StreamMode.Multicast, rig.Last<StreamEventArgs>().Mode);
            Assert.True(rig.Last<UsbEventArgs>().Enabled);
            Assert.Equal(VideoFormat.Auto, rig.Last<VideoEventArgs>().Format);
            Assert.Equal(1920, rig.Last<VideoTimingEventArgs>().HorizontalResolution);
            Assert.Equal(1080, rig.Last<VideoWallEventArgs>().OverallHeight);
            Assert.Equal("D4100-0001", rig.Driver.ToString());
        }

        [Fact]
        public async Task CommandsAreRefusedUnlessRegistered()
        {
            var rig = new Rig();
            // Before any Register the command is refused.
            Assert.False(await rig.Driver.SetGpioOut(1, true));

            await rig.Registered();
            rig.Driver.Unregister();

            Assert.False(rig.IsConnected);
            Assert.False(await rig.Driver.SetGpioOut(1, true));
            // Zero sends proves that neither refusal put GPIO text on the wire.
            Assert.Equal(0, rig.SentCount("&UNIT.GPIO_OUT"));
        }

        [Fact]
        public async Task SendCecCommandIsAcknowledged()
        {
            var rig = await new Rig().Registered();

            Assert.True(await rig.Driver.SendCecCommand("4004"));
            Assert.Equal(1, rig.SentCount("&VIDEO.SEND_CEC_GENERIC=4004&"));
        }

        [Fact]
        public async Task SetOsdTextReachesTheUnitAndClearingIsReported()
        {
            var rig = await new Rig().Registered();

            Assert.True(await rig.Driver.SetOsdText("Hello"));
            // The unit's stored text only comes back in a fresh registration report, and that
            // reply is asynchronous, so the test waits for it.
            rig.Driver.Unregister();
            rig.Driver.Register();
            Assert.True(await Rig.Until(() => rig.Last<VideoEventArgs>().OsdText == "Hello"));

            Assert.True(await rig.Driver.SetOsdText(""));
            // Clearing is checked right after the command, with no re-registration, so the driver
            // has to report it by itself.
            Assert.Equal("", rig.Last<VideoEventArgs>().OsdText);
            Assert.Equal("", rig.Unit["VIDEO.OSD_TEXT"]);
        }

        [Fact]
        public async Task SendIrIsAcknowledged()
        {
            var rig = await new Rig().Registered();

            Assert.True(await rig.Driver.SendIr("0000 006D"));
            // The IR code passes through unchanged between the & separators.
            Assert.Equal(1, rig.SentCount("&UNIT.IR_SEND=0000 006D&"));
        }

        [Fact]
        public async Task SetGpioOutSetsTheUnitsOutput()
        {
            var rig = await new Rig().Registered();

            Assert.True(await rig.Driver.SetGpioOut(1, true));
            Assert.Equal("TRUE", rig.Unit["UNIT.GPIO_OUT1"]);
        }

        [Fact]
        public async Task SetHostIpAddressConnectsAndEmptyTurnsTheOutput()
        {
            var rig = await new Rig().Registered();
            // Set before the empty host call, which is expected to switch the output to this mode
            // and send it in upper case.
            rig.Driver.VideoOutputWhenNoEncoder = VideoOutput.Standby;

            Assert.True(await rig.Driver.SetHostIpAddress("127.0.0.5"));
            Assert.Equal("127.0.0.5", rig.Last<StreamEventArgs>().Host);
            Assert.Equal("127.0.0.5", rig.Unit["STREAM.HOST"]);

            Assert.True(await rig.Driver.SetHostIpAddress(""));
            Assert.Equal(VideoOutput.Standby, rig.Last<VideoEventArgs>().Output);
            Assert.False(rig.Last<VideoTimingEventArgs>().VideoSignalPresent);
            Assert.Equal("STANDBY", rig.Unit["VIDEO.OUTPUT"]);
        }

        [Fact]
        public async Task ActivateVideoWallIsReportedBackByTheStatusPoll()
        {
            var rig = await new Rig().Registered();
            // Polling goes on first because the wall's new state is checked through the status
            // poll, not the command's reply.
            rig.Driver.EnablePolling();

            Assert.True(await rig.Driver.ActivateVideoWall(4, 3, 2, 1));
            Assert.True(await Rig.Until(() => rig.Last<VideoWallEventArgs>().Active));

            var wall = rig.Last<VideoWallEventArgs>();
            // Argument order is maximum columns, maximum rows, column, row.
            Assert.Equal(new[] { 4, 3, 2, 1 }, new int[] { wall.MaxColumns, wall.MaxRows, wall.Column, wall.Row });
        }

        [Fact]
        public async Task DeactivateVideoWallResetsTheWall()
        {
            // The wall starts active with two columns, so deactivation has to reset both settings,
            // the column count to 1.
            var rig = await new Rig("D4100", "VW.ACTIVE=TRUE", "VW.MAX_COLUMNS=2").Registered();

            Assert.True(await rig.Driver.DeactivateVideoWall());
            Assert.False(rig.Last<VideoWallEventArgs>().Active);
            Assert.Equal("FALSE", rig.Unit["VW.ACTIVE"]);
            Assert.Equal("1", rig.Unit["VW.MAX_COLUMNS"]);
        }
    }
}
