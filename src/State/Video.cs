/*
 * Keeps the video output settings last reported by the unit and tells the caller whether a batch
 * of them changed. ProcessNewData takes one dictionary whose keys carry no group prefix (FORMAT,
 * OSD_TEXT and so on) and sends each key that is present through its property setter. Each setter
 * raises one shared flag when the new value differs from the stored one. Reading
 * ChangedSinceUpdate returns that flag and clears it, so each batch's answer covers only the
 * changes since the previous read.
 */
namespace BrivoLin.State
{
    using System.Collections.Generic;

    /// <summary>
    /// Holds the last reported video output settings, with change tracking.
    /// </summary>
    public class Video
    {
        private VideoHdcpForceOn _hdcpForceOn;
        private bool _hdcpForceOff;
        private bool _genLock;
        private VideoFormat _format;
        private VideoOutput _output;
        private bool _powerSave;
        private bool _sourceTimeout;
        /// <summary>
        /// Starts empty rather than null, so a first report of empty text counts as no change.
        /// </summary>
        private string _osdText = "";
        /// <summary>
        /// One flag shared by every setter. Any real change sets it, and only a read of
        /// ChangedSinceUpdate clears it.
        /// </summary>
        private bool _changedSinceUpdate;

        internal Video() { }

        public VideoHdcpForceOn HdcpForceOn
        {
            get => this._hdcpForceOn;
            internal set
            {
                // An equal value leaves the flag alone, so a repeated identical report yields no
                // change. The same compare-then-store pattern runs in every setter below.
                if (this._hdcpForceOn != value)
                    this._changedSinceUpdate = true;

                this._hdcpForceOn = value;
            }
        }

        public bool HdcpForceOff
        {
            get => this._hdcpForceOff;
            internal set
            {
                if (this._hdcpForceOff != value)
                    this._changedSinceUpdate = true;

                this._hdcpForceOff = value;
            }
        }

        public bool GenLock
        {
            get => this._genLock;
            internal set
            {
                if (this._genLock != value)
                    this._changedSinceUpdate = true;

                this._genLock = value;
            }
        }

        public VideoFormat Format
        {
            get => this._format;
            internal set
            {
                if (this._format != value)
                    this._changedSinceUpdate = true;

                this._format = value;
            }
        }

        public VideoOutput Output
        {
            get => this._output;
            internal set
            {
                if (this._output != value)
                    this._changedSinceUpdate = true;

                this._output = value;
            }
        }

        public bool PowerSave
        {
            get => this._powerSave;
            internal set
            {
                if (this._powerSave != value)
                    this._changedSinceUpdate = true;

                this._powerSave = value;
            }
        }

        public bool SourceTimeout
        {
            get => this._sourceTimeout;
            internal set
            {
                if (this._sourceTimeout != value)
                    this._changedSinceUpdate = true;

                this._sourceTimeout = value;
            }
        }

        public string OsdText
        {
            get => this._osdText;
            internal set
            {
                if (this._osdText != value)
                    this._changedSinceUpdate = true;

                this._osdText = value;
            }
        }

        /// <summary>
        /// Reading returns the flag and resets it, so a second read gives false. Any read outside
        /// ProcessNewData swallows changes that the next ProcessNewData call would otherwise have
        /// reported.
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

        /// <summary>
        /// Absent keys keep their previous values. Enum text that matches no member falls back to
        /// NotSet. Returns whether anything changed.
        /// </summary>
        internal bool ProcessNewData(IReadOnlyDictionary<string, string> videoData)
        {
            if (videoData.TryGetValue("HDCP_FORCE_ON", out var hdcpForceOn))
                this.HdcpForceOn = hdcpForceOn.ParseEnum(VideoHdcpForceOn.NotSet);

            if (videoData.TryGetValue("HDCP_FORCE_OFF", out var hdcpForceOff))
                this.HdcpForceOff = hdcpForceOff.ParseBool();

            if (videoData.TryGetValue("GENLOCK", out var genLock))
                this.GenLock = genLock.ParseBool();

            // The unit sends upper-case text such as AUTO, and the tests expect that to arrive as
            // VideoFormat.Auto.
            if (videoData.TryGetValue("FORMAT", out var format))
                this.Format = format.ParseEnum(VideoFormat.NotSet);

            if (videoData.TryGetValue("OUTPUT", out var output))
                this.Output = output.ParseEnum(VideoOutput.NotSet);

            if (videoData.TryGetValue("POWER_SAVE", out var powerSave))
                this.PowerSave = powerSave.ParseBool();

            if (videoData.TryGetValue("SOURCE_TIMEOUT", out var sourceTimeout))
                this.SourceTimeout = sourceTimeout.ParseBool();

            // Stored as received, with no parsing, so an empty value clears the text.
            if (videoData.TryGetValue("OSD_TEXT", out var osdText))
                this.OsdText = osdText;

            // A single read after all eight keys, so the result covers the whole batch; a report
            // whose values all match the stored ones returns false.
            return this.ChangedSinceUpdate;
        }
    }
}
