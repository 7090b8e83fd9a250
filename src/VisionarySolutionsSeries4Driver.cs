/*
 * Drives a networked AV encoder or decoder over a text protocol whose messages run from CMD=START
 * to CMD=END, sent through an injected communication adapter. Every command and query goes through
 * SendMessageWithResponse, which lets one message at a time wait for an acknowledgment raised on
 * the private ResponseReceived event or for a timeout. Incoming text gathers in a shared buffer:
 * the receive handler cuts it after each acknowledgment terminator, and Parse groups
 * HEADER.PROPERTY=value pairs by header and passes each group to a state object, whose reported
 * change raises a public event. Timers poll status, video timing, audio info and GPIO while
 * polling is wanted and the adapter is connected. Register must run before anything is sent, and
 * Unregister aborts pending senders and disconnects.
 */
#pragma warning disable SEREN004, SEREN006

namespace BrivoLin
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Text.RegularExpressions;
   using System.Threading;
   using System.Threading.Tasks;
   using Dorrorel_Core.Interfaces.Communications;
   using BrivoLin.State;
   using Serilog;
   using Timer = System.Timers.Timer;

   public class VisionarySolutionsSeries4Driver
   {
      /// <summary>
      /// Poll intervals in milliseconds, passed to the System.Timers.Timer constructors below:
      /// status every 5 s, video timing every 2 s, audio info and GPIO every 4 s.
      /// </summary>
      private const int STATUS_POLL_TIME = 5000;
      private const int VIDEO_TIMING_POLL_TIME = 2000;
      private const int AUDIO_INFO_POLL_TIME = 4000;
      private const int GPIO_POLL_TIME = 4000;

      /// <summary>
      /// Terminators for failed replies. The three BAD_COMMAND forms are passed to the waiting
      /// sender as STATUS=ERROR. A segment containing BAD_STATUS is only logged, so its sender is
      /// left to its timeout. BAD_COMMAND2 has no trailing newline, unlike the others.
      /// </summary>
      private const string BAD_STATUS = "API.STATUS=ERROR:-1\n";
      private const string BAD_COMMAND1 = "API.STATUS=BAD_COMMAND\n";
      private const string BAD_COMMAND2 = "&API=No valid CMD=END found.";
      private const string BAD_COMMAND3 = "&API.STATUS=NO_VALID_API_COMMAND\n";

      /// <summary>
      /// Success terminators. A segment that contains one is parsed and forwarded to the waiting
      /// sender. QUERY_SUCCESS_X ends replies to QUERY.KEY queries, which the GPIO poll uses.
      /// </summary>
      private const string QUERY_SUCCESS = "API.STATUS=SUCCESS_QUERY\n";
      private const string QUERY_SUCCESS_X = "API.STATUS=SUCCESS_QUERY_X\n";
      private const string COMMAND_SUCCESS = "&API.STATUS=SUCCESS\n";

      /// <summary>
      /// Set by Register and cleared by Unregister. SendMessageWithResponse sends nothing while it
      /// is false, and it also returns false if the flag is cleared while it waits for a reply.
      /// </summary>
      private bool _registered;

      /// <summary>
      /// The ClassLogger setter applies this same class context to any logger assigned later.
      /// </summary>
      private ILogger _classLogger = Log.Logger.ForContext<VisionarySolutionsSeries4Driver>();

      /// <summary>
      /// Poll timers. They are wired in SetupPollingEvents. The first three are started and stopped
      /// together by StartPolling and StopPolling, while the GPIO timer follows Gpio.Enabled in
      /// ProcessGpio.
      /// </summary>
      private readonly Timer _videoTimingPollTimer = new(VIDEO_TIMING_POLL_TIME);
      private readonly Timer _audioInfoPollTimer = new(AUDIO_INFO_POLL_TIME);
      private readonly Timer _statusPollTimer = new(STATUS_POLL_TIME);
      private readonly Timer _gpioPollTimer = new(GPIO_POLL_TIME);

      /// <summary>
      /// Text received but not yet cut into complete replies. Appending happens outside the lock,
      /// but every read, cut, removal and clear in this class runs under _receiveProcessLock, so a
      /// clear cannot land in the middle of a cut-and-remove pass.
      /// </summary>
      private readonly ThreadSafeStringBuilder _buffer = new();
      private readonly Object _receiveProcessLock = new();

      /// <summary>
      /// A reply counts as complete at the end of any match of one of these strings in the buffer.
      /// </summary>
      private readonly List<string> _terminators = new()
      {
         BAD_COMMAND1, BAD_COMMAND2, BAD_STATUS, BAD_COMMAND3, QUERY_SUCCESS, QUERY_SUCCESS_X, COMMAND_SUCCESS
      };

      /// <summary>
      /// Pause in milliseconds after each successful exchange. It runs before the gate is released,
      /// so the next message goes out at least this long after the last ack. Unregister cancels it.
      /// </summary>
      public UInt16 WaitBetweenMessages { get; set; } = 50;

      /// <summary>
      /// One-slot gate, so only one message waits for an acknowledgment at a time. The ack handler
      /// matches no request id; it takes whichever acknowledgment is raised next, so only one
      /// sender may be listening at once.
      /// </summary>
      private readonly SemaphoreSlim _messageInProgress = new SemaphoreSlim(1, 1);

      /// <summary>
      /// Supplied to the constructor, which subscribes to its DataReceived and ConnectionChanged
      /// events. Register connects it and Unregister disconnects it.
      /// </summary>
      private readonly IDorrorelCommunication _communicationDriver;

      /// <summary>
      /// Replaced on every Register and cancelled by Unregister. Cancelling it aborts senders that
      /// are waiting for the gate or sitting in the post-ack delay.
      /// </summary>
      private CancellationTokenSource _cancelActivities = new();

      /// <summary>
      /// Stale-data timer with a 5 s interval. The receive handler restarts it on every arrival, so
      /// partial text still in the buffer is cleared about 5 s after the last data came in.
      /// </summary>
      private readonly Timer _resetBufferTimer = new(5000) { AutoReset = false };

      /// <summary>
      /// Output mode used by SetHostIpAddress when the address is blank. Its enum name is
      /// upper-cased into VIDEO.OUTPUT, so Off is sent as OFF.
      /// </summary>
      public VideoOutput VideoOutputWhenNoEncoder { get; set; } = VideoOutput.Off;

      #region Message Sending Functions

      /// <summary>
      /// Sends a CEC payload as VIDEO.SEND_CEC_GENERIC. An encoder returns false and nothing is
      /// sent. Otherwise the result is that of the acknowledged send, after the payload is cut to
      /// 100 characters.
      /// </summary>
      public async Task<Boolean> SendCecCommand(String cecCommand)
      {
         // do not send command to encoders
         if (Device.IsEncoder)
         {
            ClassLogger.Warning("[{Device}]: Unit is an Encoder. CEC command was not sent", this);
            return false;
         }

         //CEC command has a limited size of command
         String cleanedText = cecCommand.Truncate(100);


         // SendCommandMessage waits up to 3 s. False means one of: not registered, cancelled, send
         // error, timeout or an error reply.
         Boolean successfulResponse =
            await SendCommandMessage($"CMD=START&UNIT.ID=ALL&VIDEO.SEND_CEC_GENERIC={cleanedText}&CMD=END");

         if (!successfulResponse)
         {
            ClassLogger.Warning("[{Device}]: Failed to send CEC command [{CecCommand}] ", this, cleanedText);
         }
         else
         {
            ClassLogger.Information("[{Device}]: Sent CEC command [{CecCommand}] ", this, cleanedText);
         }

         return successfulResponse;
      }

      /// <summary>
      /// Sets VIDEO.OSD_TEXT, cut to 100 characters; encoders are refused. After a successful send
      /// only a blank text is written into Video at once and announced through VideoChanged.
      /// Non-blank text is not stored here.
      /// </summary>
      public async Task<bool> SetOsdText(string osdText)
      {
         // do not send command to encoders
         if (Device.IsEncoder)
         {
            ClassLogger.Warning("[{Device}]: Unit is an Encoder. OSD was not set", this);
            return false;
         }

         //OSD text has a limited size of only 100 chars
         String cleanedText = osdText.Truncate(100);


         Boolean result =
            await SendCommandMessage($"CMD=START&UNIT.ID=ALL&VIDEO.OSD_TEXT={cleanedText}&CMD=END");

         if (!result)
         {
            ClassLogger.Warning("[{Device}]: Failed to Set On Screen Display Text to {OsdText}", this, cleanedText);
            return result;
         }

         //if manually overriding, update texts
         //cleared OSD is always manually override
         if (String.IsNullOrWhiteSpace(cleanedText))
         {
            ClassLogger.Information("[{Device}]: Clearing OSD Text", this);
            // Clearing is treated as a manual override, so local state is updated without waiting
            // for any reply data.
            Video.OsdText = cleanedText;
            SendVideoUpdate();
         }
         else
         {
            ClassLogger.Information("[{Device}]: Set On Screen Display Text to {OsdText}", this, cleanedText);
         }

         return result;
      }

      /// <summary>
      /// Sends UNIT.IR_SEND. Returns false without sending while Ir.Enabled is false, which
      /// reflects the IR data last parsed from the device.
      /// </summary>
      public async Task<bool> SendIr(String message)
      {
         if (Ir.Enabled == false)
         {
            ClassLogger.Warning("[{Device}]: IR is not enabled, message not set", this);
            return false;
         }

         Boolean result = await SendCommandMessage($"CMD=START&UNIT.ID=ALL&UNIT.IR_SEND={message}&CMD=END");

         if (!result)
         {
            ClassLogger.Warning("[{Device}]: Failed to send IR message [{Message}]", this, message);
         }
         else
         {
            ClassLogger.Information("[{Device}]: Sent IR message [{Message}]", this, message);
         }

         return result;
      }

      /// <summary>
      /// Only outputs 1 and 2 are accepted, and output 2 is refused while IR is enabled; that check
      /// runs before the range check. Example: SetGpioOut(1, true) sends UNIT.GPIO_OUT1=TRUE. Local
      /// Gpio state is not changed here.
      /// </summary>
      public async Task<Boolean> SetGpioOut(UInt32 number, Boolean state)
      {
         if (Ir.Enabled && number == 2)
         {
            ClassLogger.Warning("[{Device}]: IR is enabled, GPIO out 2 is disabled. GPIO was not set", this);
            return false;
         }

         if (number is < 1 or > 2)
         {
            ClassLogger.Warning("[{Device}]: GPIO number must be between 1 and 2. GPIO was not set", this);
            return false;
         }

         //device api expects true or false in upper case
         String stateString = state.ToString().ToUpper();

         Boolean result =
            await SendCommandMessage($"CMD=START&UNIT.ID=ALL&UNIT.GPIO_OUT{number}={stateString}&CMD=END");

         if (!result)
         {
            ClassLogger.Warning("[{Device}]: Failed to send GPIO {Number}", this, number);
         }
         else
         {
            ClassLogger.Information("[{Device}]: Sent GPIO {Number} to {State}", this, number, stateString);
         }

         return result;
      }

      /// <summary>
      /// A blank address switches the video output to VideoOutputWhenNoEncoder. A valid address
      /// sets STREAM.HOST and STREAM.CONNECT=TRUE. In both cases, with polling off, local state and
      /// events are updated by hand, because no status poll will refresh them.
      /// </summary>
      public async Task<Boolean> SetHostIpAddress(String ipAddress)
      {
         // do not send command to encoders
         if (Device.IsEncoder)
         {
            ClassLogger.Warning("[{Device}]: Unit is an Encoder. Host was not set", this);
            return false;
         }

         // if set to empty string, disable video output and collect info from the hardware
         if (String.IsNullOrWhiteSpace(ipAddress))
         {
            ClassLogger.Information("[{Device}]: Setting Host to an empty IP Address. Setting Video Output mode to {VideoOutputWhenBlankStream} instead", this,
               VideoOutputWhenNoEncoder);

            // The enum is upper-cased for the device, as in SetGpioOut.
            bool result = await SendCommandMessage(
               $@"CMD=START&UNIT.ID=ALL&VIDEO.OUTPUT={VideoOutputWhenNoEncoder.ToString().ToUpper()}&CMD=END");

            if (!result)
            {
               ClassLogger.Warning("[{Device}]: Failed to Set Video Output mode to {VideoOutputWhenBlankStream}", this,
                  VideoOutputWhenNoEncoder);
               return result;
            }

            //if manually overriding, video mode will not be sent via polling
            //update device variables
            if (IsPolling == false)
            {
               ClassLogger.Information("[{Device}]: Faking Set Video Output mode to {VideoOutputWhenBlankStream}", this,
                  VideoOutputWhenNoEncoder);
               // With polling off no timing reply will come, so timing is zeroed to show no signal
               // and both the timing and video events are raised from here.
               VideoTiming.RefreshRate = 0;
               VideoTiming.HorizontalResolution = 0;
               VideoTiming.VerticalResolution = 0;
               VideoTiming.SignalType = "";
               VideoTiming.VideoSignalPresent = false;
               SendVideoTimingUpdate();
               Video.Output = VideoOutputWhenNoEncoder;
               SendVideoUpdate();
            }
            else
            {
               ClassLogger.Information("[{Device}]: Set Video Output mode to {VideoOutputWhenBlankStream}", this,
                  VideoOutputWhenNoEncoder);
            }

            return result;
         }

         //if ip address is not valid, log error and return
         if (ipAddress.IsNotValidIpAddress())
         {
            // A malformed address is rejected before anything is sent.
            ClassLogger.Warning("[{Device}]: Invalid IPv4 Address {IpAddress}", this, ipAddress);
            return false;
         }

         // One message sets the host and asks the unit to connect to it.
         bool responseSuccess =
            await SendCommandMessage(
               $@"CMD=START&UNIT.ID=ALL&STREAM.HOST={ipAddress}&STREAM.CONNECT=TRUE&CMD=END");

         if (!responseSuccess)
         {
            ClassLogger.Warning("[{Device}]: Failed to Set Host IP Address to {IpAddress}", this, ipAddress);
            return responseSuccess;
         }

         //if manually overriding, update variables if not waiting for polling

         if (IsPolling == false)
         {
            // With polling off, a successful host change is mirrored locally: output goes back to
            // Normal and Stream.Host takes the new address, and each change raises its own event.
            ClassLogger.Information("[{Device}]: Faking Set Host IP Address to {IpAddress}", this, ipAddress);
            Video.Output = VideoOutput.Normal;
            SendVideoUpdate();
            Stream.Host = ipAddress;
            SendStreamUpdate();
         }
         else
         {
            ClassLogger.Information("[{Device}]: Set Host IP Address to {IpAddress}", this, ipAddress);
         }

         return responseSuccess;
      }

      /// <summary>
      /// Needs a decoder with VideoWall.Enabled set, both taken from parsed device data. All four
      /// values are clamped to 1..16 before sending, so (0, 20, 3, 3) is sent as 1, 16, 3, 3.
      /// </summary>
      public async Task<Boolean> ActivateVideoWall(UInt16 maxColumns, UInt16 maxRows, UInt16 column, UInt16 row)
      {
         // do not send command to encoders
         if (Device.IsEncoder)
         {
            ClassLogger.Warning("[{Device}]: Unit is an Encoder. Video Wall was not activate", this);
            return false;
         }

         //if video wall is not enabled in the webUI, return false
         if (VideoWall.Enabled == false)
         {
            ClassLogger.Warning("[{Device}]: Video Wall is not enabled in the Web Configuration. Message was not sent",
               this);
            return false;
         }

         //maxColumns, maxRows, Column, and Row have a limited range of 1 to 16
         maxColumns = Clamp(maxColumns, 1, 16);
         // The clamped values are the ones sent, logged and stored below, not the caller's
         // originals.
         maxRows = Clamp(maxRows, 1, 16);
         column = Clamp(column, 1, 16);
         row = Clamp(row, 1, 16);

         //format command
         String command = "CMD=START&UNIT.ID=ALL" +
                          $"&VW.MAX_COLUMNS={maxColumns}" +
                          $"&VW.MAX_ROWS={maxRows}" +
                          $"&VW.COLUMN={column}" +
                          $"&VW.ROW={row}" +
                          "&VW.ACTIVE=TRUE" +
                          "&CMD=END";

         Boolean result = await SendCommandMessage(command);

         if (!result)
         {
            ClassLogger.Warning(
               "[{Device}]: Failed to Set Video Wall to Max Columns:{MaxColumns} Max Rows:{MaxRows} Column:{Column} Row:{Row}",
               this, maxColumns, maxRows, column, row);
            return result;
         }

         // With polling on, VideoWall is left for the next QUERY.ALL reply to update.
         if (IsPolling == false)
         {
            ClassLogger.Information(
               "[{Device}]: Manually Set Video Wall to Max Columns:{MaxColumns} Max Rows:{MaxRows} Column:{Column} Row:{Row}",
               this, maxColumns, maxRows, column, row);
            VideoWall.Active = true;
            VideoWall.MaxColumns = maxColumns;
            VideoWall.MaxRows = maxRows;
            VideoWall.Column = column;
            VideoWall.Row = row;
            SendVideoWallUpdate();
         }
         else
         {
            ClassLogger.Information(
               "[{Device}]: Video Wall command sent to device. Polling will update Video Wall to Max Columns:{MaxColumns} Max Rows:{MaxRows} Column:{Column} Row:{Row}",
               this, maxColumns, maxRows, column, row);
         }

         return result;
      }

      /// <summary>
      /// Sends a 1x1 inactive layout. On success it resets local VideoWall to match and raises
      /// VideoWallChanged whether polling is on or not.
      /// </summary>
      public async Task<Boolean> DeactivateVideoWall()
      {
         // do not send command to encoders
         if (Device.IsEncoder)
         {
            ClassLogger.Warning("[{Device}]: Unit is an Encoder. Video Wall was not deactivated", this);
            return false;
         }

         //if video wall is not enabled in the webUI, return false
         if (VideoWall.Enabled == false)
         {
            ClassLogger.Warning("[{Device}]: Video Wall is not enabled in the Web Configuration. Message was not sent",
               this);
            return false;
         }

         //format command
         const String command = "CMD=START&UNIT.ID=ALL" +
                                "&VW.MAX_ROWS=1" +
                                "&VW.MAX_COLUMNS=1" +
                                "&VW.ROW=1" +
                                "&VW.COLUMN=1" +
                                "&VW.ACTIVE=FALSE" +
                                "&CMD=END";

         // Uses the same 3 s command timeout as ActivateVideoWall.
         Boolean result = await SendCommandMessage(command);

         if (result)
         {
            ClassLogger.Information("[{Device}]: Deactivating Video Wall", this);
            VideoWall.Active = false;
            VideoWall.MaxColumns = 1;
            VideoWall.MaxRows = 1;
            VideoWall.Column = 1;
            VideoWall.Row = 1;
            SendVideoWallUpdate();
         }
         else
         {
            ClassLogger.Warning("[{Device}]: Failed to Deactivating Video Wall", this);
         }

         return result;
      }

      /// <summary>
      /// Inclusive clamp: Clamp(0,1,16)=1, Clamp(20,1,16)=16, Clamp(7,1,16)=7.
      /// </summary>
      private UInt16 Clamp(UInt16 value, UInt16 min, UInt16 max)
      {
         return value < min ? min :
            value > max ? max : value;
      }

      #endregion Message Sending Functions

      #region Audio Info Changed

      public event EventHandler<AudioInfoEventArgs> AudioInfoChanged;

      public AudioInfo AudioInfo { get; } = new();

      /// <summary>
      /// Receives the raw AUDIO.INFO value string, not a dictionary. The event fires only when
      /// AudioInfo reports a change.
      /// </summary>
      private void ProcessAudioInfo(String audioInfoProps)
      {
         //if no change, do nothing
         if (AudioInfo.ProcessNewData(audioInfoProps) == false)
         {
            return;
         }

         SendAudioInfoUpdate();
      }

      /// <summary>
      /// Each Send*Update builds a new args object from current state before raising its event.
      /// When reached through Parse, handlers run on the receive thread while _receiveProcessLock
      /// is held, so a slow handler delays receive processing.
      /// </summary>
      private void SendAudioInfoUpdate()
      {
         AudioInfoEventArgs e = new()
         {
            State = AudioInfo.State,
            Source = AudioInfo.Source,
            Type = AudioInfo.Type,
            SampleFreq = AudioInfo.SampleFreq,
            SampleSize = AudioInfo.SampleSize,
            ValidChannels = AudioInfo.ValidChannels
         };
         ClassLogger.Information("[{Device}]: Audio Information Changed Sending Update {@AudioInfo}", this, e);
         AudioInfoChanged?.Invoke(this, e);
      }

      #endregion Audio Info Changed

      #region Audio Changed

      public event EventHandler<AudioEventArgs> AudioChanged;

      public Audio Audio { get; } = new();

      /// <summary>
      /// The same pattern holds for every Process* method: update the state object, and raise its
      /// event only when ProcessNewData returns true.
      /// </summary>
      private void ProcessAudio(IReadOnlyDictionary<String, String> audioProps)
      {
         //if no change, do nothing
         if (Audio.ProcessNewData(audioProps) == false)
         {
            return;
         }

         SendAudioUpdate();
      }

      private void SendAudioUpdate()
      {
         AudioEventArgs e = new()
         {
            DacMute = Audio.DacMute,
            DacMux = Audio.DacMux,
            Mute = Audio.Mute,
            Volume = Audio.Volume,
            HdmiMute = Audio.HdmiMute
         };
         ClassLogger.Information("[{Device}]: Audio Data Changed Sending Update {@Audio}", this, e);
         AudioChanged?.Invoke(this, e);
      }

      #endregion Audio Changed

      #region Device Changed

      public event EventHandler<DeviceEventArgs> DeviceChanged;

      public Device Device { get; } = new();

      /// <summary>
      /// Fed with the UNIT group of a QUERY.ALL reply; the same group also goes to ProcessGpio.
      /// </summary>
      private void ProcessDevice(Dictionary<String, String> dataProps)
      {
         //if no change in data, do nothing
         if (Device.ProcessNewData(dataProps) == false)
         {
            return;
         }

         SendDeviceUpdate();
      }

      private void SendDeviceUpdate()
      {
         DeviceEventArgs args = new()
         {
            DuetInstalled = Device.DuetInstalled,
            MacAddress = Device.MacAddress,
            Firmware = Device.Firmware,
            FirmwareDate = Device.FirmwareDate,
            Id = Device.Id,
            Model = Device.Model,
            Serial = Device.Serial,
            IsEncoder = Device.IsEncoder
         };
         ClassLogger.Information("[{Device}]: Device Info Changed Sending Update {@NewDevice}", this, args);
         DeviceChanged?.Invoke(this, args);
      }

      #endregion Device Changed

      #region GPIO Changed

      public event EventHandler<GpioEventArgs> GpioChanged;

      public Gpio Gpio { get; } = new();

      /// <summary>
      /// Called with the UNIT group, the GPIO group, and the UNIT group of a QUERY.KEY reply.
      /// </summary>
      private void ProcessGpio(IReadOnlyDictionary<String, String> gpioProps)
      {
         //if no change, do nothing
         if (Gpio.ProcessNewData(gpioProps) == false)
         {
            return;
         }

         SendGpioUpdate();

         // After a change the GPIO poll follows Gpio.Enabled, starting when it is enabled and
         // stopping when not. Unchanged data leaves the timer as it was.
         if (Gpio.Enabled)
         {
            StartGpioPoll();
         }
         else
         {
            StopGpioPoll();
         }
      }

      private void SendGpioUpdate()
      {
         GpioEventArgs args = new()
         {
            GpioIn1 = Gpio.GpioIn1,
            GpioIn2 = Gpio.GpioIn2,
            GpioOut1 = Gpio.GpioOut1,
            GpioOut2 = Gpio.GpioOut2,
            Enabled = Gpio.Enabled
         };
         ClassLogger.Information("[{Device}]: GPIO Info Changed Sending Update {@NewGpio}", this, args);
         GpioChanged?.Invoke(this, args);
      }

      #endregion GPIO Changed

      #region IP Changed

      public event EventHandler<IpEventArgs> IpChanged;

      public Ip Ip { get; } = new();

      private void ProcessIp(IReadOnlyDictionary<string, string> ipProps)
      {
         //if no change, do nothing
         if (Ip.ProcessNewData(ipProps) == false)
         {
            return;
         }

         SendIpUpdate();
      }

      private void SendIpUpdate()
      {
         IpEventArgs args = new()
         {
            DhcpMode = Ip.DhcpMode,
            Address = Ip.Address,
            Gateway = Ip.Gateway,
            NetMask = Ip.NetMask,
            DnsServer = Ip.DnsServer,
            VlanTrunkMode = Ip.VlanTrunkMode,
            VlanTagDante = Ip.VlanTagDante,
            VlanTagStream = Ip.VlanTagStream
         };
         ClassLogger.Information("[{Device}]: IP Data Changed Sending Update {@Ip}", this, args);
         IpChanged?.Invoke(this, args);
      }

      #endregion IP Changed

      #region IR Changed

      public event EventHandler<IrEventArgs> IrChanged;

      public Ir Ir { get; } = new();

      private void ProcessIr(IReadOnlyDictionary<String, String> irProps)
      {
         //if no change, do nothing
         if (Ir.ProcessNewData(irProps) == false)
         {
            return;
         }

         SendIrUpdate();
      }

      private void SendIrUpdate()
      {
         IrEventArgs args = new() { Enabled = Ir.Enabled };
         ClassLogger.Information("[{Device}]: IR Info Changed Sending Update {@NewIr}", this, args);
         IrChanged?.Invoke(this, args);
      }

      #endregion IR Changed

      #region Stream Changed

      public event EventHandler<StreamEventArgs> StreamChanged;

      public Stream Stream { get; } = new();

      private void ProcessStream(IReadOnlyDictionary<String, String> streamProps)
      {
         //if no change, do nothing
         if (Stream.ProcessNewData(streamProps) == false)
         {
            return;
         }

         SendStreamUpdate();
      }

      private void SendStreamUpdate()
      {
         StreamEventArgs args = new() { Host = Stream.Host, Mode = Stream.Mode, Audio = Stream.Audio };
         ClassLogger.Information("[{Device}]: Stream Changed Sending Update {@Stream}", this, args);
         StreamChanged?.Invoke(this, args);
      }

      #endregion Stream Changed

      #region USB Changed

      public event EventHandler<UsbEventArgs> UsbChanged;

      public Usb Usb { get; } = new();

      private void ProcessUsb(IReadOnlyDictionary<String, String> usbProps)
      {
         //if no change, do nothing
         if (Usb.ProcessNewData(usbProps) == false)
         {
            return;
         }

         SendUsbUpdate();
      }

      private void SendUsbUpdate()
      {
         UsbEventArgs e = new()
         {
            KvmFast = Usb.KvmFast,
            UsbMode = Usb.UsbMode,
            Enabled = Usb.Enabled
         };
         ClassLogger.Information("[{Device}]: Usb Information Changed Sending Update {@Usb}", this, e);
         UsbChanged?.Invoke(this, e);
      }

      #endregion USB Changed

      #region Video Changed

      public event EventHandler<VideoEventArgs> VideoChanged;

      public Video Video { get; } = new();

      private void ProcessVideo(IReadOnlyDictionary<String, String> videoProps)
      {
         //if no change, do nothing
         if (Video.ProcessNewData(videoProps) == false)
         {
            return;
         }

         SendVideoUpdate();
      }

      private void SendVideoUpdate()
      {
         VideoEventArgs args = new()
         {
            HdcpForceOn = Video.HdcpForceOn,
            HdcpForceOff = Video.HdcpForceOff,
            GenLock = Video.GenLock,
            Format = Video.Format,
            Output = Video.Output,
            PowerSave = Video.PowerSave,
            SourceTimeout = Video.SourceTimeout,
            OsdText = Video.OsdText
         };
         ClassLogger.Information("[{Device}]: Video Data Changed Sending Update {@Video}", this, args);
         VideoChanged?.Invoke(this, args);
      }

      #endregion Video Changed

      #region Video Timing Changed

      public event EventHandler<VideoTimingEventArgs> VideoTimingChanged;

      public VideoTiming VideoTiming { get; } = new();

      private void ProcessVideoTiming(IReadOnlyDictionary<String, String> videoTimingProps)
      {
         //videotiming only comes as timing=data or timing=Not Available
         if (videoTimingProps.TryGetValue("TIMING", out String videoTimingData) == false)
         {
            // A VIDEO group without a TIMING key is ignored.
            return;
         }

         // if videoTimingData is declare Not Available, set all values as empty. leave hdcp variables unchanged
         if (videoTimingData != "Not Available")
         {
            // Real timing text is parsed by VideoTiming. "Not Available" goes through
            // SetNoTimingInfo instead, and in both cases the event fires only on a reported
            // change.
            if (VideoTiming.ProcessNewData(videoTimingData) == false)
            {
               return;
            }
         }
         //if no timing info, return false and clear important data
         else if (VideoTiming.SetNoTimingInfo() == false)
         {
            return;
         }

         SendVideoTimingUpdate();
      }

      private void SendVideoTimingUpdate()
      {
         VideoTimingEventArgs args = new()
         {
            HdcpPresent = VideoTiming.HdcpPresent,
            HdcpType = VideoTiming.HdcpType,
            HdcpConvert = VideoTiming.HdcpConvert,
            RefreshRate = VideoTiming.RefreshRate,
            HorizontalResolution = VideoTiming.HorizontalResolution,
            VerticalResolution = VideoTiming.VerticalResolution,
            SignalType = VideoTiming.SignalType,
            VideoSignalPresent = VideoTiming.VideoSignalPresent
         };
         ClassLogger.Information("[{Device}]: Video Timing Changed Sending Update {@VideoTiming}", this, args);
         VideoTimingChanged?.Invoke(this, args);
      }

      #endregion Video Timing Changed

      #region Video Wall Changed

      public event EventHandler<VideoWallEventArgs> VideoWallChanged;

      public VideoWall VideoWall { get; } = new();

      private void ProcessVideoWall(IReadOnlyDictionary<String, String> videoWallProps)
      {
         //if no change, do nothing
         if (VideoWall.ProcessNewData(videoWallProps) == false)
         {
            return;
         }

         SendVideoWallUpdate();
      }

      private void SendVideoWallUpdate()
      {
         VideoWallEventArgs args = new()
         {
            Column = VideoWall.Column,
            MaxColumns = VideoWall.MaxColumns,
            MaxRows = VideoWall.MaxRows,
            OverallHeight = VideoWall.OverallHeight,
            OverallWidth = VideoWall.OverallWidth,
            Rotate = VideoWall.Rotate,
            Row = VideoWall.Row,
            Stretch = VideoWall.Stretch,
            VisibleHeight = VideoWall.VisibleHeight,
            VisibleWidth = VideoWall.VisibleWidth,
            Enabled = VideoWall.Enabled,
            Active = VideoWall.Active
         };
         ClassLogger.Information("[{Device}]: Video Wall Changed:  Sending Update {@VideoWall}", this, args);
         VideoWallChanged?.Invoke(this, args);
      }

      #endregion Video Wall Changed

      /// <summary>
      /// Assigning a logger re-applies this class's context, so log entries keep their source.
      /// </summary>
      public ILogger ClassLogger { get => _classLogger;
         set => _classLogger = value.ForContext<VisionarySolutionsSeries4Driver>();
      }

      /// <summary>
      /// The requested polling state, not whether the timers are running. It stays true while
      /// disconnected, so the ConnectionChanged handler restarts the polls on reconnect.
      /// </summary>
      public Boolean IsPolling { get; private set; }

      /// <summary>
      /// All four timers repeat and start disabled. Each tick runs an async lambda that queues a 1
      /// s query through the gate, so ticks that arrive while a message is pending wait their turn
      /// instead of sending at once.
      /// </summary>
      private void SetupPollingEvents()
      {
         _videoTimingPollTimer.AutoReset = true;
         _videoTimingPollTimer.Enabled = false;
         _videoTimingPollTimer.Elapsed += async (s, e) => await GetVideoInfo();

         _audioInfoPollTimer.AutoReset = true;
         _audioInfoPollTimer.Enabled = false;
         _audioInfoPollTimer.Elapsed += async (s, e) => await GetAudioInfo();

         _statusPollTimer.AutoReset = true;
         _statusPollTimer.Enabled = false;
         _statusPollTimer.Elapsed += async (s, e) => await GetStatusInfo();

         _gpioPollTimer.AutoReset = true;
         _gpioPollTimer.Enabled = false;
         // Asks for the four GPIO keys by name; the reply ends with SUCCESS_QUERY_X.
         _gpioPollTimer.Elapsed += async (s, e) =>
            await SendQueryMessage(
               "CMD=START&UNIT.ID=ALL&QUERY.KEY=UNIT.GPIO_IN1&QUERY.KEY=UNIT.GPIO_IN2&QUERY.KEY=UNIT.GPIO_OUT1&QUERY.KEY=UNIT.GPIO_OUT2&CMD=END\n");
      }

      /// <summary>
      /// Starts the status, timing and audio timers at once only if the adapter is already
      /// connected. Otherwise the ConnectionChanged handler starts them on connect. The GPIO timer
      /// is not touched here.
      /// </summary>
      public void EnablePolling()
      {
         IsPolling = true;
         ClassLogger.Debug("[{Device}]: Enabling Polling", this);
         if (_communicationDriver.IsConnected)
         {
            ClassLogger.Debug("[{Device}]: Adapter is online, polling right away", this);
            StartPolling();
         }
      }

      private void StartPolling()
      {
         ClassLogger.Debug("[{Device}]: Starting Status Poll. Polling every {PollTime}", this, STATUS_POLL_TIME);
         _statusPollTimer.Start();

         ClassLogger.Debug("[{Device}]: Starting Video Timing Poll. Polling every {PollTime}", this,
            VIDEO_TIMING_POLL_TIME);
         _videoTimingPollTimer.Start();

         ClassLogger.Debug("[{Device}]: Starting Audio Info Poll. Polling every {PollTime}", this,
            AUDIO_INFO_POLL_TIME);
         _audioInfoPollTimer.Start();
      }

      /// <summary>
      /// Leaves the GPIO timer as it is; only a disconnect or a GPIO change stops it.
      /// </summary>
      public void DisablePolling()
      {
         ClassLogger.Debug("[{Device}]: Disable Polling", this);
         IsPolling = false;
         StopPolling();
      }

      private void StopPolling()
      {
         ClassLogger.Debug("[{Device}]: Stopping Status Poll", this);
         _statusPollTimer.Stop();

         ClassLogger.Debug("[{Device}]: Stopping Video Timing Poll", this);
         _videoTimingPollTimer.Stop();

         ClassLogger.Debug("[{Device}]: Stopping Audio Info Poll", this);
         _audioInfoPollTimer.Stop();
      }

      private void StartGpioPoll()
      {
         ClassLogger.Debug("[{Device}]: Starting GPIO Poll. Polling every {PollTime}", this,
            GPIO_POLL_TIME);
         _gpioPollTimer.Start();
      }

      private void StopGpioPoll()
      {
         ClassLogger.Debug("[{Device}]: Stopping GPIO Poll", this);
         _gpioPollTimer.Stop();
      }

      /// <summary>
      /// The three query helpers each use the 1 s query timeout. Their replies are dispatched by
      /// the QUERY keys checked in Parse.
      /// </summary>
      private async Task GetVideoInfo()
      {
         await SendQueryMessage("CMD=START&UNIT.ID=ALL&QUERY.VIDEO_TIMING=TRUE&CMD=END\n");
      }

      private async Task GetAudioInfo()
      {
         await SendQueryMessage("CMD=START&UNIT.ID=ALL&QUERY.AUDIO_INFO=TRUE&CMD=END\n");
      }

      private async Task GetStatusInfo()
      {
         await SendQueryMessage("CMD=START&UNIT.ID=ALL&QUERY.ALL=TRUE&CMD=END\n");
      }

      /// <summary>
      /// Cuts buffered text into complete replies. Example: a buffer of
      /// "VIDEO.TIMING=x&amp;API.STATUS=SUCCESS_QUERY\nUNIT" has one terminator end, just after the
      /// newline. That prefix is handled as one reply and "UNIT" stays in the buffer for the next
      /// arrival.
      /// </summary>
      private void CommunicationDriverOnDataReceived(object sender, DataReceivedEventArgs dataReceived)
      {
         // Appended before the lock is taken, so data arriving during a pass is added to the
         // buffer and picked up by a later pass.
         _buffer.Append(dataReceived.String);

         lock (_receiveProcessLock)
         {
            // Stopping and then starting the timer restarts its 5 s countdown on every arrival.
            _resetBufferTimer.Stop();
            _resetBufferTimer.Start();

            // Works on a snapshot. Removal below is by count, so text appended after this point
            // survives.
            String messageToProcess = _buffer.ToString();

            if (String.IsNullOrEmpty(messageToProcess))
            {
               return;
            }

            ClassLogger.Debug("[{Device}]: Received [{MessageLength}] bytes", this, messageToProcess.Length);
            ClassLogger.Verbose("-->[{MessageToProcess}]", messageToProcess);

            List<int> terminatorEnds = FindTerminatorEnds(messageToProcess);

            // No terminator yet means a partial reply. Only the size cap applies until more data
            // comes.
            if (terminatorEnds.Count == 0)
            {
               ClassLogger.Debug("[{Device}]: Incomplete Message. Waiting for more", this);
               CheckBufferSize();
               return;
            }

            // Each segment runs from the end of the previous terminator to the end of the current
            // one.
            int previousIndex = 0;

            // Example: ends at 40 and 85 give segments [0,40) and [40,85), and 85 characters are
            // removed afterwards.
            foreach (int messageIndex in terminatorEnds)
            {
               String processMessage = messageToProcess.Substring(previousIndex, messageIndex - previousIndex);

               // The first matching class wins, checked in this order against the whole segment:
               // bad status, bad command, success, and otherwise unexpected.
               if (processMessage.Contains(BAD_STATUS))
               {
                  ClassLogger.Warning("[{Device}] Bad Status: [{Message}]. Skipping Process ", this, processMessage);
               }
               else if (processMessage.Contains(BAD_COMMAND1) ||
                        processMessage.Contains(BAD_COMMAND2) ||
                        processMessage.Contains(BAD_COMMAND3))
               {
                  // No Parse is done for an error reply. The waiting sender gets STATUS=ERROR,
                  // which has no SUCCESS, so its send returns false.
                  ResponseReceived?.Invoke(this,
                     new Dictionary<String, Dictionary<String, String>>
                     {
                        {
                           "API", new Dictionary<String, String>
                           {
                              { "STATUS", "ERROR" }
                           }
                        }
                     });
               }
               else if (processMessage.Contains(COMMAND_SUCCESS) ||
                        processMessage.Contains(QUERY_SUCCESS) ||
                        processMessage.Contains(QUERY_SUCCESS_X))
               {
                  ClassLogger.Debug("[{Device}]: Found Complete Message. Processing", this);
                  Parse(processMessage);
               }
               else
               {
                  ClassLogger.Warning("[{Device}] Unexpected Response: [{Message}]. Skipping Process ", this, processMessage);
               }

               // Moves the start to just after the current terminator, so the next segment starts
               // there.
               previousIndex = messageIndex;
            }

            // Removal is capped at the current buffer length. A timeout, the reset timer and a
            // disconnect clear the buffer under this lock, so data appended meanwhile is kept.
            if (previousIndex >= _buffer.Length)
            {
               previousIndex = _buffer.Length;
            }

            _buffer.Remove(0, previousIndex); // remove all the older data

            int remainingBufferLength = _buffer.Length;

            //if the buffer is empty, stop buffer timer
            if (remainingBufferLength <= 0)
            {
               // Nothing partial is left over, so there is nothing for the stale-data timer to
               // clear.
               _resetBufferTimer.Stop();
            }

            if (remainingBufferLength > 0)
            {
               ClassLogger.Debug("[{Device}]: Buffer not empty. Waiting for more", this);
            }

            // Leftover partial text still has to respect the 4000-character cap.
            CheckBufferSize();
         }
      }


      /// <summary>
      /// Each terminator is used as a regular-expression pattern on the message. The end offset of
      /// every match is collected and sorted ascending, so segments can be cut in order even when
      /// reply types are mixed.
      /// </summary>
      private List<int> FindTerminatorEnds(String message)
      {
         List<int> terminatorEnds = _terminators.SelectMany(s => Regex.Matches(message, s)
            .Select(match => match.Index + match.Length)).ToList();
         terminatorEnds.Sort();
         return terminatorEnds;
      }

      /// <summary>
      /// Above 4000 characters the whole buffer is dropped, including any partial reply. Callers
      /// hold _receiveProcessLock.
      /// </summary>
      private void CheckBufferSize()
      {
         Int32 bufferLength = _buffer.Length;

         if (bufferLength <= 4000)
         {
            return;
         }

         ClassLogger.Debug("[{Device}]: Buffer Length [{Length}] Too Long. Clearing", this, bufferLength);
         _buffer.Clear();
      }


      /// <summary>
      /// Raised from the receive path, normally with only the handler that SendMessageWithResponse
      /// attaches for the message now pending.
      /// </summary>
      private event EventHandler<Dictionary<string, Dictionary<string, string>>> ResponseReceived;

      /// <summary>
      /// Turns one reply segment into a header → property → value map, dispatches the groups the
      /// echoed QUERY keys ask for, and then forwards the map to the waiting sender.
      /// </summary>
      private void Parse(string messageToProcess)
      {
         if (String.IsNullOrWhiteSpace(messageToProcess))
         {
            return;
         }

         // Values are stored raw, so API.STATUS from a QUERY.KEY reply reads "SUCCESS_QUERY_X\n",
         // which the GPIO check below compares exactly, newline included.
         Dictionary<String, Dictionary<String, String>> propertiesParsed = new();

         // fill up query and command properties
         foreach (String property in messageToProcess.Split('&'))
         {
            // A value containing '=' gives more than two parts and is dropped, as is a key with no
            // dot.
            String[] datum = property.Split('=');

            if (datum.Length != 2 || !datum[0].Contains('.'))
            {
               continue;
            }

            // Keys are upper-cased and values are not. Only the first two dot-separated parts are
            // used, so "A.B.C=1" is stored as header A, property B.
            String[] headerProperty = datum[0].ToUpper().Split('.');

            String header = headerProperty[0];
            String propertyName = headerProperty[1];
            String value = datum[1];

            if (!propertiesParsed.ContainsKey(header))
            {
               propertiesParsed.Add(header, new Dictionary<String, String>());
            }

            // A repeated key keeps its last value.
            propertiesParsed[header][propertyName] = value;
         }

         //Query responds with alle categories
         if (propertiesParsed.TryGetValue("QUERY", out Dictionary<String, String> queryResult))
         {
            //if all queried
            if (queryResult.TryGetValue("ALL", out _))
            {
               // For a QUERY.ALL reply, each group found is passed to its state object; a missing
               // group is skipped.
               if (propertiesParsed.TryGetValue("STREAM", out Dictionary<String, String> dataStream))
               {
                  ProcessStream(dataStream);
               }

               if (propertiesParsed.TryGetValue("VW", out Dictionary<String, String> dataVw))
               {
                  ProcessVideoWall(dataVw);
               }

               if (propertiesParsed.TryGetValue("VIDEO", out Dictionary<String, String> dataVideo))
               {
                  ProcessVideo(dataVideo);
               }

               if (propertiesParsed.TryGetValue("UNIT", out Dictionary<String, String> dataUnit))
               {
                  // UNIT carries both identity and GPIO keys, so it feeds two state objects.
                  ProcessDevice(dataUnit);
                  ProcessGpio(dataUnit);
               }

               if (propertiesParsed.TryGetValue("IP", out Dictionary<String, String> dataIp))
               {
                  ProcessIp(dataIp);
               }

               if (propertiesParsed.TryGetValue("IR", out Dictionary<String, String> dataIr))
               {
                  ProcessIr(dataIr);
               }

               if (propertiesParsed.TryGetValue("GPIO", out Dictionary<String, String> dataGpio))
               {
                  ProcessGpio(dataGpio);
               }

               if (propertiesParsed.TryGetValue("AUDIO", out Dictionary<String, String> dataAudio))
               {
                  ProcessAudio(dataAudio);
               }

               if (propertiesParsed.TryGetValue("USB", out Dictionary<String, String> dataUsb))
               {
                  ProcessUsb(dataUsb);
               }
            }

            //if video timing queried
            if (queryResult.TryGetValue("VIDEO_TIMING", out _) &&
                propertiesParsed.TryGetValue("VIDEO", out Dictionary<String, String> dataVideoTiming))
            {
               // Video timing arrives in the VIDEO group, so it is told apart from the QUERY.ALL
               // video data only by the QUERY key.
               ProcessVideoTiming(dataVideoTiming);
            }

            //if Audio Info queried
            if (queryResult.TryGetValue("AUDIO_INFO", out _) &&
                propertiesParsed.TryGetValue("AUDIO", out Dictionary<String, String> dataAudioInfo) &&
                dataAudioInfo.TryGetValue("INFO", out String audioInfoProps))
            {
               // Only the single AUDIO.INFO value is passed on.
               ProcessAudioInfo(audioInfoProps);
            }
         }

         //if acknowledgment is success query
         if (propertiesParsed.TryGetValue("API", out Dictionary<String, String> apiResult) &&
             apiResult.TryGetValue("STATUS", out String apiStatus) &&
             apiStatus == "SUCCESS_QUERY_X\n" &&
             propertiesParsed.TryGetValue("UNIT", out Dictionary<String, String> dataGpioOut))
         {
            //if a query of gpio out pins are sent, process out values only
            ProcessGpio(dataGpioOut);
         }

         //if success ack received
         if (messageToProcess.Contains(QUERY_SUCCESS))
         {
            // Each acknowledgment kind found in the segment raises ResponseReceived with the
            // parsed map; the listening sender reads API.STATUS from it.
            ClassLogger.Debug("[{Device}]: Received Query Acknowledgement", this);
            ResponseReceived?.Invoke(this, propertiesParsed);
         }

         if (messageToProcess.Contains(COMMAND_SUCCESS))
         {
            ClassLogger.Debug("[{Device}]: Received Command Acknowledgement", this);
            ResponseReceived?.Invoke(this, propertiesParsed);
         }

         if (messageToProcess.Contains(QUERY_SUCCESS_X))
         {
            ClassLogger.Debug("[{Device}]: Received Query Key Acknowledgement", this);
            ResponseReceived?.Invoke(this, propertiesParsed);
         }
      }

      /// <summary>
      /// Queries wait 1 s for their ack and commands wait 3 s. Both go through the same gate.
      /// </summary>
      private async Task<Boolean> SendQueryMessage(string message)
      {
         return await SendMessageWithResponse(message, 1000);
      }

      private async Task<Boolean> SendCommandMessage(string message)
      {
         return await SendMessageWithResponse(message, 3000);
      }

      /// <summary>
      /// Returns true only if a SUCCESS ack arrives within responseTimeout, the driver is still
      /// registered, and the post-ack delay is not cancelled. Every other path returns false and
      /// leaves the state objects unchanged.
      /// </summary>
      private async Task<Boolean> SendMessageWithResponse(String message, int responseTimeout = 3000)
      {
         // Checked before taking the gate, so an unregistered driver never queues.
         if (!_registered)
         {
            ClassLogger.Warning("[{Device}]: Not Connected. Message: [{Message}] not sent", this, message);
            return false;
         }

         try
         {
            //wait until last message command is processed
            await _messageInProgress.WaitAsync(_cancelActivities.Token);
         }
         catch (OperationCanceledException)
         {
            // Unregister cancelled the wait for the gate; the gate was never taken, so the finally
            // below is not reached.
            ClassLogger.Warning("[{Device}]: Operation Cancelled: [{Message}] not sent", this, message);
            return false;
         }

         // From here on the gate is held, and the finally releases it on every path.
         try
         {
            // RunContinuationsAsynchronously keeps this method from resuming inline inside the
            // receive handler that calls SetResult while holding _receiveProcessLock.
            TaskCompletionSource<Boolean> getMessageTask = new(TaskCreationOptions.RunContinuationsAsynchronously);

            //set-up a timeout
            CancellationTokenSource responseTimeoutSource = new(responseTimeout);
            // The source cancels itself after responseTimeout ms, and the callback completes this
            // task to act as the timer.
            TaskCompletionSource<Boolean> timeout = new();

            responseTimeoutSource.Token.Register(() => timeout.SetResult(true));

            // Attached before sending, so an ack that arrives before SendAsync returns is not
            // missed.
            ResponseReceived += FindAcknowledgementResponse;

            Task<Boolean> messageTask = getMessageTask.Task;


            try
            {
               ClassLogger.Debug("[{Device}]: Sending message {Message}", this, message);
               // Any exception here is logged as an error and turned into false.
               await _communicationDriver.SendAsync(message);
            }
            catch (Exception e)
            {
               // The handler is detached on failure so it cannot take an ack meant for a later
               // message.
               ResponseReceived -= FindAcknowledgementResponse;

               // A failure caused by Unregister's cancellation is not logged.
               if (_cancelActivities.IsCancellationRequested)
               {
                  return false;
               }
               
               ClassLogger.Debug("[{Device}]: Error while sending message {Error}", this, e.Message);
               return false;
            }

            // Example: a query ack after 300 ms completes messageTask; no ack within 1000 ms
            // completes timeout.Task instead.
            Task<Boolean> completedTask = await Task.WhenAny(messageTask, timeout.Task);
            // Detached here too, so a handler left by a timeout or a disconnect does not take a
            // later reply.
            ResponseReceived -= FindAcknowledgementResponse;

            //if a disconnect happened, was cancelled, return

            if (!_registered)
            {
               // Unregister during the wait turns even a received ack into false.
               return false;
            }


            if (completedTask == timeout.Task)
            {
               ClassLogger.Warning("[{Device}] Timed Out waiting for response on message {Message}", this, message);
               // On a timeout the buffer is cleared so a late or partial reply is not read as the
               // ack of the next message. The clear waits for a receive pass in progress.
               lock (_receiveProcessLock)
               {
                  _buffer.Clear();
               }
               return false;
            }

            // False comes from an ack whose STATUS lacks SUCCESS, such as the ERROR map raised for
            // bad commands.
            if (!messageTask.Result)
            {
               ClassLogger.Warning("[{Device}]: Bad Command was sent", this);
               //a bad return
               return false;
            }

            try
            {
               // The pause between messages runs while the gate is still held.
               await Task.Delay(WaitBetweenMessages, _cancelActivities.Token);
            }
            catch (OperationCanceledException)
            {
               return false;
            }

            return true;

            // Local handler capturing this call's getMessageTask. It turns the first ack it sees
            // into true or false and then detaches itself.
            void FindAcknowledgementResponse(object s, Dictionary<String, Dictionary<String, String>> data)
            {
               Boolean successAck = false;

               if (data.TryGetValue("API", out Dictionary<String, String> api) && api.TryGetValue("STATUS", out String success))
               {
                  // Any STATUS containing SUCCESS counts, which covers SUCCESS, SUCCESS_QUERY and
                  // SUCCESS_QUERY_X.
                  successAck = success.Contains("SUCCESS");
               }

               getMessageTask.SetResult(successAck);
               ResponseReceived -= FindAcknowledgementResponse;
            }
         }
         finally
         {
            // Runs on every path after the gate was taken, including early returns, so the next
            // sender is never blocked for good.
            _messageInProgress.Release();
         }
      }

      /// <summary>
      /// Calling it again while registered does nothing. Polling or the initial status fetch starts
      /// from the ConnectionChanged handler once the adapter reports a connection.
      /// </summary>
      public void Register()
      {
         if (_registered)
         {
            return;
         }

         _registered = true;
         // A fresh source is needed because Unregister leaves the previous one cancelled.
         _cancelActivities = new CancellationTokenSource();
         ClassLogger.Debug("[{Device}]: Registering Visionary Solutions Series 4 Driver", this);
         _communicationDriver.Connect();
      }

      /// <summary>
      /// Clearing the flag first makes senders still waiting on a reply return false. Cancelling
      /// then aborts those waiting on the gate or in the post-ack delay.
      /// </summary>
      public void Unregister()
      {
         _registered = false;

         ClassLogger.Debug("[{Device}]: Unregistering Visionary Solutions Series 4 Driver. Commands Waiting {Number}", this,
            _messageInProgress.CurrentCount);
         // The disconnect event from the adapter stops polls and clears the buffer.
         _communicationDriver.Disconnect();
         _cancelActivities.Cancel();
      }

      /// <summary>
      /// Timers are wired before the adapter is subscribed, so a connection event cannot start a
      /// timer that has no Elapsed handler yet.
      /// </summary>
      public VisionarySolutionsSeries4Driver(IDorrorelCommunication communicationDriver)
      {
         ClassLogger.Debug("[{Device}]: Constructing Visionary Solutions Series 4 Driver", this);

         SetupPollingEvents();
         SetupResetBufferTimer();

         _communicationDriver = communicationDriver;
         _communicationDriver.DataReceived += CommunicationDriverOnDataReceived;

         // On connect, either the polls start or, with polling off, one status, timing and audio
         // query is run. On disconnect every poll, GPIO included, is stopped and buffered text is
         // discarded.
         _communicationDriver.ConnectionChanged += (_, args) =>
         {
            ClassLogger.Debug("[{Device}]: Connection To Communications Adapter Changed to [{ConnectionStatus}]", this,
               args.IsConnected);

            if (args.IsConnected)
            {
               // IsPolling records what EnablePolling asked for, so the polls resume after a
               // reconnect.
               if (IsPolling)
               {
                  ClassLogger.Debug("[{Device}]: Connected. Automatically starting polls", this);
                  StartPolling();
               }
               else
               {
                  ClassLogger.Debug("[{Device}]: Connected. Polling is disabled, Getting Current Devices status", this);

                  //get status of the current devices once connected
                  Task.Run(async () =>
                  {
                     // Run in the background so the event handler returns at once. The three
                     // queries pass through the gate one after another.
                     await GetStatusInfo();
                     await GetVideoInfo();
                     await GetAudioInfo();
                  });
               }
            }
            else
            {
               ClassLogger.Debug("[{Device}]: Disconnected. Automatically stopping polls, and clearing buffers",
                  this);
               StopPolling();
               StopGpioPoll();
               lock (_receiveProcessLock)
               {
                  // Cleared under the lock so a receive pass in progress finishes first.
                  _buffer.Clear();
               }
               _resetBufferTimer.Stop();
            }
         };
      }

      /// <summary>
      /// Wires the stale-data handler. The length check outside the lock is only a quick exit, and
      /// the clear itself runs under the lock.
      /// </summary>
      private void SetupResetBufferTimer()
      {
         _resetBufferTimer.AutoReset = true;
         _resetBufferTimer.Enabled = false;
         _resetBufferTimer.Elapsed += (_, _) =>
         {
            ClassLogger.Verbose("[{Device}]: Buffer timer triggered", this);
            // An empty buffer means nothing partial is waiting, so the tick is ignored.
            if (_buffer.Length <= 0)
            {
               return;
            }

            ClassLogger.Information("[{Device}]: Buffer Timer Elapsed. Buffer not empty. Clearing Buffer", this);
            lock (_receiveProcessLock)
            {
               _buffer.Clear();
            }
         };
      }

      /// <summary>
      /// Used as the {Device} value in every log template: Device.Id once known, otherwise the IP
      /// address.
      /// </summary>
      public override String ToString()
      {
         return String.IsNullOrWhiteSpace(Device.Id) ? Ip.Address : Device.Id;
      }
   }
}
