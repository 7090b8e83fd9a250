/*
 * Tracks the stream host, mode and audio setting, applying whichever HOST, MODE and AUDIO keys an
 * update contains and reporting whether any value differed. ChangedSinceUpdate is private, so only
 * ProcessNewData reads and clears the change flag.
 */
namespace BrivoLin.State
{
    using System.Collections.Generic;

    public class Stream
    {
        private StreamMode _mode;
        private StreamAudio _audio;
        private bool _changedSinceUpdate;
        private string _host = "";

        internal Stream() { }

        public string Host
        {
            get => this._host;
            internal set
            {
                // Host is stored as received, without the address normalisation that State.Ip
                // applies.
                if (this._host != value)
                    this._changedSinceUpdate = true;

                this._host = value;
            }
        }

        public StreamMode Mode
        {
            get => this._mode;
            internal set
            {
                if (this._mode != value)
                    this._changedSinceUpdate = true;

                this._mode = value;
            }
        }

        public StreamAudio Audio
        {
            get => this._audio;
            internal set
            {
                if (this._audio != value)
                    this._changedSinceUpdate = true;

                this._audio = value;
            }
        }

        private bool ChangedSinceUpdate
        {
            get
            {
                var result = this._changedSinceUpdate;
                this._changedSinceUpdate = false;
                return result;
            }
        }

        internal bool ProcessNewData(IReadOnlyDictionary<string, string> streamData)
        {
            if (streamData.TryGetValue("HOST", out var host))
                this.Host = host;

            // MODE and AUDIO go through ParseEnum with NotSet as the fallback, so an unrecognised
            // value overwrites the previous one instead of being ignored.
            if (streamData.TryGetValue("MODE", out var mode))
                this.Mode = mode.ParseEnum(StreamMode.NotSet);

            if (streamData.TryGetValue("AUDIO", out var audio))
                this.Audio = audio.ParseEnum(StreamAudio.NotSet);

            return this.ChangedSinceUpdate;
        }
    }
}
