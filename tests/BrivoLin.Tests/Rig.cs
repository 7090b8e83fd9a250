/*
 * Rig is the driver's IDorrorelCommunication and re-raises the unit's events as its own. Each
 * message the driver sends and each change event it raises goes into a queue that tests read
 * through SentCount and Last. A test builds a Rig, awaits Registered, then drives Driver or Unit
 * and waits with Until for the recorded state to match.
 */
namespace BrivoLin.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading.Tasks;
    using Dorrorel_Core.Interfaces.Communications;
    using Stubs;
    using Xunit;

    /// <summary>
    /// A driver as a caller joins it, over a connection that passes each message on to a stand-in
    /// unit and records it; where Reply is set, the connection answers with the chunks that Reply
    /// gives instead (none: no answer). Every change event the driver raises is recorded.
    /// </summary>
    internal class Rig : IDorrorelCommunication
    {
        public readonly StandInUnit Unit;
        public readonly VisionarySolutionsSeries4Driver Driver;
        /// <summary>
        /// Both queues are concurrent because Reply chunks are raised from Task.Run and events may
        /// arrive off the test thread while tests read them.
        /// </summary>
        public readonly ConcurrentQueue<string> Sent = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<EventArgs> Events = new ConcurrentQueue<EventArgs>();
        /// <summary>
        /// When null, SendAsync hands each message to Unit; set it before the messages it should
        /// answer.
        /// </summary>
        public Func<string, string[]> Reply;

        public Rig(string model = "D4100", params string[] settings)
        {
            this.Unit = new StandInUnit(model);
            // Each setting is key=value: the text before the first '=' is the key and the text
            // after it is the value, so "AUDIO.VOLUME=80" sets AUDIO.VOLUME to 80.
            foreach (var setting in settings)
                this.Unit[setting.Split('=')[0]] = setting.Split('=')[1];

            // The Rig is passed as sender, so the driver sees the events coming from the
            // connection it was given.
            this.Unit.DataReceived += (_, e) => this.DataReceived?.Invoke(this, e);
            this.Unit.ConnectionChanged += (_, e) => this.ConnectionChanged?.Invoke(this, e);

            this.Driver = new VisionarySolutionsSeries4Driver(this);
            // All eleven change events share one queue in arrival order, which Last<T> filters by
            // type.
            this.Driver.DeviceChanged += (_, e) => this.Events.Enqueue(e);
            this.Driver.IpChanged += (_, e) => this.Events.Enqueue(e);
            this.Driver.IrChanged += (_, e) => this.Events.Enqueue(e);
            this.Driver.GpioChanged += (_, e) => this.Events.Enqueue(e);
            this.Driver.AudioChanged += (_, e) => this.Events.Enqueue(e);
            this.Driver.AudioInfoChanged += (_, e) => this.Events.Enqueue(e);
            this.Driver.StreamChanged += (_, e) => this.Events.Enqueue(e);
            this.Driver.UsbChanged += (_, e) => this.Events.Enqueue(e);
            this.Driver.VideoChanged += (_, e) => this.Events.Enqueue(e);
            this.Driver.VideoTimingChanged += (_, e) => this.Events.Enqueue(e);
            this.Driver.VideoWallChanged += (_, e) => this.Events.Enqueue(e);
        }

        public event EventHandler<DataReceivedEventArgs> DataReceived;

        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        public bool IsConnected => this.Unit.IsConnected;

        public void Connect() => this.Unit.Connect();

        public void Disconnect() => this.Unit.Disconnect();

        public Task SendAsync(string message)
        {
            // Recorded before either path, so SentCount also counts messages that Reply answers.
            this.Sent.Enqueue(message);
            if (this.Reply == null)
                return this.Unit.SendAsync(message);

            var chunks = this.Reply(message);
            // The chunks are raised on a pool thread after SendAsync has returned a completed
            // task; an empty array raises nothing.
            Task.Run(() =>
            {
                foreach (var chunk in chunks)
                    this.DataReceived?.Invoke(this, new DataReceivedEventArgs { String = chunk });
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Registers, and waits for the connect-time queries, whose last is the audio info.
        /// </summary>
        public async Task<Rig> Registered()
        {
            this.Driver.Register();
            // If no audio info arrives within Until's default 7000 ms, the assert fails the test.
            Assert.True(await Until(() => this.Last<AudioInfoEventArgs>() != null));
            return this;
        }

        /// <summary>
        /// Gives null when no event of type T has been recorded yet.
        /// </summary>
        public T Last<T>() where T : EventArgs => this.Events.OfType<T>().LastOrDefault();

        /// <summary>
        /// Matches by substring, so "QUERY.ALL" counts any message that contains it.
        /// </summary>
        public int SentCount(string text) => this.Sent.Count(message => message.Contains(text));

        /// <summary>
        /// Checks every 20 ms, about 350 checks at most for 7000 ms. The final check means a change
        /// during the last delay still counts as true.
        /// </summary>
        public static async Task<bool> Until(Func<bool> condition, int milliseconds = 7000)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
                await Task.Delay(20);

            return condition();
        }
    }
}
