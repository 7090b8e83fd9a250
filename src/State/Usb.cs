/*
 * Tracks the USB enabled flag, KVM fast setting and USB mode, applying whichever KVM_FAST, MODE
 * and ENABLED keys an update contains. Each setter raises one shared flag only on a real change.
 * ProcessNewData returns that flag through ChangedSinceUpdate, which clears it.
 */
namespace BrivoLin.State
{
    using System.Collections.Generic;

    public class Usb
    {
        private bool _kvmFast;
        private bool _enabled;
        private UsbMode _usbMode;
        /// <summary>
        /// Cleared only by reading ChangedSinceUpdate.
        /// </summary>
        private bool _changedSinceUpdate;

        internal Usb() { }

        public bool KvmFast
        {
            get => this._kvmFast;
            internal set
            {
                if (this._kvmFast != value)
                    this._changedSinceUpdate = true;

                this._kvmFast = value;
            }
        }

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

        public UsbMode UsbMode
        {
            get => this._usbMode;
            internal set
            {
                if (this._usbMode != value)
                    this._changedSinceUpdate = true;

                this._usbMode = value;
            }
        }

        /// <summary>
        /// Internal and read-and-reset, so reading it elsewhere consumes a change before
        /// ProcessNewData can report it.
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

        internal bool ProcessNewData(IReadOnlyDictionary<string, string> usbData)
        {
            if (usbData.TryGetValue("KVM_FAST", out var kvmFast))
                this.KvmFast = kvmFast.ParseBool();

            // Mode text goes through ParseEnum with UsbMode.Auto as the fallback, so unrecognised
            // text still overwrites the current mode rather than being skipped.
            if (usbData.TryGetValue("MODE", out var usbMode))
                this.UsbMode = usbMode.ParseEnum(UsbMode.Auto);

            if (usbData.TryGetValue("ENABLED", out var enabled))
                this.Enabled = enabled.ParseBool();

            return this.ChangedSinceUpdate;
        }
    }
}
