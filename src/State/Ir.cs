/*
 * Tracks whether IR is enabled and reports, once per change, whether an update flipped it.
 */
namespace BrivoLin.State
{
    using System.Collections.Generic;

    public class Ir
    {
        private bool _enabled;
        private bool _changedSinceUpdate;

        internal Ir() { }

        public bool Enabled
        {
            get => this._enabled;
            internal set
            {
                if (this._enabled != value)
                    this._changedSinceUpdate = true;

                this._enabled = value;
            }
        }
        
        /// <summary>
        /// Returns the flag and clears it, so a second read gives false.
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

        internal bool ProcessNewData(IReadOnlyDictionary<string, string> irData)
        {
            // A missing ENABLED key keeps the old value; any text other than "1", "on" or "true"
            // disables.
            if (irData.TryGetValue("ENABLED", out var enabled))
                this.Enabled = enabled.ParseBool();

            return this.ChangedSinceUpdate;
        }

    }
}
