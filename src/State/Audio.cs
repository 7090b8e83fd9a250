/*
 * Holds the last known audio settings and reports whether an update changed any of them.
 * ProcessNewData copies recognised keys from a parsed key/value set through the internal setters.
 * Each setter raises a shared dirty flag only when the value actually differs, and
 * ChangedSinceUpdate returns and clears that flag. Keys missing from the data leave the current
 * values untouched.
 */
namespace BrivoLin.State
{
    using System.Collections.Generic;

    public class Audio
    {
        private bool _dacMute;
        private DacMuxMode _dacMux;
        private bool _hdmiMute;
        private bool _mute;
        private uint _volume;
        /// <summary>
        /// Set by any setter on a real change, and cleared only by reading ChangedSinceUpdate.
        /// </summary>
        private bool _changedSinceUpdate;

        internal Audio() { }

        public bool DacMute
        {
            get => this._dacMute;
            internal set
            {
                if (this._dacMute != value)
                    this._changedSinceUpdate = true;
                
                this._dacMute = value;
            }
        }

        public DacMuxMode DacMux
        {
            get => this._dacMux;
            internal set
            {
                if (this._dacMux != value)
                    this._changedSinceUpdate = true;
                
                this._dacMux = value;
            }
        }

        public bool HdmiMute
        {
            get => this._hdmiMute;
            internal set
            {
                if (this._hdmiMute != value)
                    this._changedSinceUpdate = true;
                
                this._hdmiMute = value;
            }
        }

        public bool Mute
        {
            get => this._mute;
            internal set
            {
                if (this._mute != value)
                    this._changedSinceUpdate = true;
                
                this._mute = value;
            }
        }

        public uint Volume
        {
            get => this._volume;
            internal set
            {
                if (this._volume != value)
                    this._changedSinceUpdate = true;
                
                this._volume = value;
            }
        }

        /// <summary>
        /// Reading this resets the flag, so a second read returns false. Any other caller that
        /// reads it first takes the change away from ProcessNewData's result.
        /// </summary>
        internal bool ChangedSinceUpdate
        {
            get
            {
                var result = this._changedSinceUpdate;
                this._changedSinceUpdate = false;
                return result;
            }
        }

        internal bool ProcessNewData(IReadOnlyDictionary<string, string> audioData)
        {
            if (audioData.TryGetValue("DAC_MUTE", out var dacMute))
                this.DacMute = dacMute.ParseBool();

            if (audioData.TryGetValue("DAC_MUX", out var dacMux))
                this.DacMux = dacMux.ParseEnum(DacMuxMode.NotSet);

            if (audioData.TryGetValue("HDMI_MUTE", out var hdmiMute))
                this.HdmiMute = hdmiMute.ParseBool();

            if (audioData.TryGetValue("MUTE", out var mute))
                this.Mute = mute.ParseBool();

            if (audioData.TryGetValue("VOLUME", out var volume))
                this.Volume = volume.ParseUInt();
            
            // True if any setter changed a value since the flag was last read, which includes
            // changes made before this call.
            return this.ChangedSinceUpdate;
        }
    }
}
