/*
 * Turns the unit's timing report, a block of text lines, into resolution, refresh, signal and HDCP
 * fields, and reports whether any of them moved. ProcessNewData splits the text into a key/value
 * table and then sets each field it finds. SetNoTimingInfo is the other path, used when there is
 * no timing, and zeroes the picture fields. Both end by reading the private ChangedSinceUpdate.
 * That read returns and clears the flag which every setter raises on a real change, so each call
 * reports its own changes plus any left unread before it.
 */
namespace BrivoLin.State
{
    using System.Collections.Generic;

    /// <summary>
    /// Holds video-timing fields parsed from a multi-line "Key: value" timing table.
    /// </summary>
    public class VideoTiming
    {
        private int _horizontalResolution;
        private int _verticalResolution;
        private int _refreshRate;
        private bool _videoSignalPresent;
        private bool _hdcpPresent;
        private bool _changedSinceUpdate;
        /// <summary>
        /// Empty strings, not null, so clearing SignalType on a fresh instance counts as no change.
        /// </summary>
        private string _signalType = "";
        private string _hdcpType = "";
        private string _hdcpConvert = "";

        internal VideoTiming() { }

        public int HorizontalResolution
        {
            get => this._horizontalResolution;
            internal set
            {
                if (this._horizontalResolution != value)
                    this._changedSinceUpdate = true;

                this._horizontalResolution = value;
            }
        }

        public int VerticalResolution
        {
            get => this._verticalResolution;
            internal set
            {
                if (this._verticalResolution != value)
                    this._changedSinceUpdate = true;

                this._verticalResolution = value;
            }
        }

        public int RefreshRate
        {
            get => this._refreshRate;
            internal set
            {
                if (this._refreshRate != value)
                    this._changedSinceUpdate = true;

                this._refreshRate = value;
            }
        }

        public string SignalType
        {
            get => this._signalType;
            internal set
            {
                if (this._signalType != value)
                    this._changedSinceUpdate = true;

                this._signalType = value;
            }
        }

        public string HdcpType
        {
            get => this._hdcpType;
            internal set
            {
                if (this._hdcpType != value)
                    this._changedSinceUpdate = true;

                this._hdcpType = value;
            }
        }

        public string HdcpConvert
        {
            get => this._hdcpConvert;
            internal set
            {
                if (this._hdcpConvert != value)
                    this._changedSinceUpdate = true;

                this._hdcpConvert = value;
            }
        }

        public bool VideoSignalPresent
        {
            get => this._videoSignalPresent;
            internal set
            {
                if (this._videoSignalPresent != value)
                    this._changedSinceUpdate = true;

                this._videoSignalPresent = value;
            }
        }

        public bool HdcpPresent
        {
            get => this._hdcpPresent;
            internal set
            {
                if (this._hdcpPresent != value)
                    this._changedSinceUpdate = true;

                this._hdcpPresent = value;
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

        /// <summary>
        /// Expects a "Timing Table" line followed by lines like "Refresh Rate: 60". A table means a
        /// signal is there. Keys are matched exactly; non-numeric numbers are stored as 0.
        /// </summary>
        internal bool ProcessNewData(string timing)
        {
            // Split on line feeds only; a trailing carriage return stays on each line until the
            // Trim below removes it.
            string[] timings = timing.Split(new[] { "\n" }, System.StringSplitOptions.None);
            var timingDict = new Dictionary<string, string>();

            foreach (var item in timings)
            {
                // At most two parts at the first colon, so a value that holds a colon stays whole.
                // For example, "Refresh Rate: 60" gives "Refresh Rate" and " 60", while the
                // "Timing Table" line has no colon and is dropped.
                var keyValue = item.Split(new[] { ':' }, 2);

                // A key seen twice keeps its later value.
                if (keyValue.Length == 2)
                    timingDict[keyValue[0].Trim()] = keyValue[1].Trim();
            }

            // Set before any key is read and whatever the text holds, so even an empty string
            // marks the signal present.
            this.VideoSignalPresent = true;

            if (timingDict.TryGetValue("Horizontal Resolution", out var horizontalResolution))
                this.HorizontalResolution = (int) horizontalResolution.ParseUInt();

            if (timingDict.TryGetValue("Vertical Resolution", out var verticalResolution))
                this.VerticalResolution = (int) verticalResolution.ParseUInt();

            if (timingDict.TryGetValue("Refresh Rate", out var refreshRate))
                this.RefreshRate = (int) refreshRate.ParseUInt();

            // Signal type and the HDCP type and convert fields are kept as raw text, such as HDMI,
            // HDCP22 or NONE.
            if (timingDict.TryGetValue("Signal Type", out var signalType))
                this.SignalType = signalType;

            if (timingDict.TryGetValue("HDCP Present", out var hdcpPresent))
                this.HdcpPresent = hdcpPresent.ParseBool();

            if (timingDict.TryGetValue("HDCP Type", out var hdcpType))
                this.HdcpType = hdcpType;

            if (timingDict.TryGetValue("HDCP Convert", out var hdcpConvert))
                this.HdcpConvert = hdcpConvert;

            // Clears the flag, so the next call reports only its own changes.
            return this.ChangedSinceUpdate;
        }

        /// <summary>
        /// For a unit that reports no timing: clears the resolution, refresh rate, signal type and
        /// signal flag, and leaves the HDCP fields. Returns whether anything changed.
        /// </summary>
        internal bool SetNoTimingInfo()
        {
            // After a 1920x1080, 60 table this returns true; called again at once it returns
            // false, because every value is already cleared.
            this.HorizontalResolution = 0;
            this.VerticalResolution = 0;
            this.RefreshRate = 0;
            this.SignalType = "";
            this.VideoSignalPresent = false;

            return this.ChangedSinceUpdate;
        }
    }
}
