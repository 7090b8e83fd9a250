/*
 * Tracks a status report given as plain text, one "Key: Value" pair per line, rather than the
 * pre-split dictionaries the other State classes take. ProcessNewData parses the lines into a
 * dictionary and copies the recognised keys through change-detecting setters. It then returns
 * whether anything differed, and the private ChangedSinceUpdate clears the flag. Every value
 * except State stays as a raw trimmed string.
 */
namespace BrivoLin.State
{
    using System.Collections.Generic;

    public class AudioInfo
    {
        private bool _state;
        /// <summary>
        /// Shared by all six setters and set on any real change.
        /// </summary>
        private bool _changedSinceUpdate;
        private string _source = "";
        private string _type = "";
        private string _sampleFreq = "";
        private string _sampleSize = "";
        private string _validChannels = "";

        internal AudioInfo() { }

        public bool State
        {
            get => this._state;
            internal set
            {
                if (this._state != value)
                    this._changedSinceUpdate = true;

                this._state = value;
            }
        }

        public string Source
        {
            get => this._source;
            internal set
            {
                if (this._source != value)
                    this._changedSinceUpdate = true;

                this._source = value;
            }
        }

        public string Type
        {
            get => this._type;
            internal set
            {
                if (this._type != value)
                    this._changedSinceUpdate = true;

                this._type = value;
            }
        }

        public string SampleFreq
        {
            get => this._sampleFreq;
            internal set
            {
                if (this._sampleFreq != value)
                    this._changedSinceUpdate = true;

                this._sampleFreq = value;
            }
        }

        public string SampleSize
        {
            get => this._sampleSize;
            internal set
            {
                if (this._sampleSize != value)
                    this._changedSinceUpdate = true;

                this._sampleSize = value;
            }
        }

        public string ValidChannels
        {
            get => this._validChannels;
            internal set
            {
                if (this._validChannels != value)
                    this._changedSinceUpdate = true;

                this._validChannels = value;
            }
        }

        /// <summary>
        /// Private here, so only ProcessNewData consumes and resets the flag.
        /// </summary>
        private bool ChangedSinceUpdate
        {
            get
            {
                var result = this._changedSinceUpdate;
                this._changedSinceUpdate = false;
                return result;
            }
        }

        internal bool ProcessNewData(string audioInfo)
        {
            // Splitting on "\n" alone still handles "\r\n" text, because the Trim calls below
            // remove the trailing "\r".
            string[] lines = audioInfo.Split(new[] { "\n" }, System.StringSplitOptions.None);
            var audioInfoDict = new Dictionary<string, string>();

            foreach (var item in lines)
            {
                // Splits at the first colon only, so "Source: HDMI:1" gives key "Source" and value
                // "HDMI:1". Lines with no colon, including blank ones, are skipped.
                var keyValue = item.Split(new[] { ':' }, 2);

                if (keyValue.Length == 2)
                {
                    var key = keyValue[0].Trim();
                    var value = keyValue[1].Trim();
                    // Indexer assignment lets a repeated key overwrite the earlier one instead of
                    // throwing.
                    audioInfoDict[key] = value;
                }
            }

            // Lookups are case-sensitive and need the exact inner spacing, such as "Sample Freq".
            // A missing key leaves that value unchanged.
            if (audioInfoDict.TryGetValue("State", out var state))
                this.State = state.ParseBool();

            if (audioInfoDict.TryGetValue("Source", out var source))
                this.Source = source;

            if (audioInfoDict.TryGetValue("Type", out var type))
                this.Type = type;

            if (audioInfoDict.TryGetValue("Sample Freq", out var sampleFreq))
                this.SampleFreq = sampleFreq;

            if (audioInfoDict.TryGetValue("Sample Size", out var sampleSize))
                this.SampleSize = sampleSize;

            if (audioInfoDict.TryGetValue("Valid Ch", out var validChannels))
                this.ValidChannels = validChannels;

            return this.ChangedSinceUpdate;
        }
    }
}
