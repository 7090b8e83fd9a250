/*
 * Keeps the unit's identity and firmware details and reports whether an update changed them.
 * ProcessNewData copies any recognised keys from the parsed data through setters that raise a
 * shared flag only on a real change, and ChangedSinceUpdate returns and clears that flag.
 * IsEncoder is not stored but recomputed from Model on every read. It therefore changes whenever
 * Model does, without being tracked separately.
 */
namespace BrivoLin.State
{
    using System.Collections.Generic;

    public class Device
    {
        private bool _duetInstalled;
        /// <summary>
        /// One flag covers all seven stored properties; only reading ChangedSinceUpdate clears it.
        /// </summary>
        private bool _changedSinceUpdate;
        private string _macAddress = "";
        private string _firmware = "";
        private string _firmwareDate = "";
        private string _id = "";
        private string _model = "";
        private string _serial = "";

        internal Device() { }

        public bool DuetInstalled
        {
            get => this._duetInstalled;
            internal set
            {
                if (this._duetInstalled != value)
                    this._changedSinceUpdate = true;

                this._duetInstalled = value;
            }
        }

        public string MacAddress
        {
            get => this._macAddress;
            internal set
            {
                if (this._macAddress != value)
                    this._changedSinceUpdate = true;

                this._macAddress = value;
            }
        }

        public string Firmware
        {
            get => this._firmware;
            internal set
            {
                if (this._firmware != value)
                    this._changedSinceUpdate = true;

                this._firmware = value;
            }
        }

        public string FirmwareDate
        {
            get => this._firmwareDate;
            internal set
            {
                if (this._firmwareDate != value)
                    this._changedSinceUpdate = true;

                this._firmwareDate = value;
            }
        }

        public string Id
        {
            get => this._id;
            internal set
            {
                if (this._id != value)
                    this._changedSinceUpdate = true;

                this._id = value;
            }
        }

        public string Model
        {
            get => this._model;
            internal set
            {
                if (this._model != value)
                    this._changedSinceUpdate = true;

                this._model = value;
            }
        }

        public string Serial
        {
            get => this._serial;
            internal set
            {
                if (this._serial != value)
                    this._changedSinceUpdate = true;

                this._serial = value;
            }
        }
        
        /// <summary>
        /// Exact, case-sensitive match against a fixed list of model names. An empty Model (the
        /// default before any MODEL key arrives), an unlisted name or a differently cased name
        /// gives false.
        /// </summary>
        public bool IsEncoder => this.Model switch
        {
            "E4100" => true,
            "E4200" => true,
            "DuetE-2" => true,
            "E-WP-BT" => true,
            "DuetE-WP" => true,
            "DuetE-WP-H" => true,
            "DuetE-WP-BT" => true,
            "E-WP" => true,
            "E-WP-H" => true,
            _ => false
        };

        /// <summary>
        /// Read-and-reset: the first read after a change returns true, and later reads return false
        /// until another setter changes a value.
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

        internal bool ProcessNewData(IReadOnlyDictionary<string, string> unitData)
        {
            // DuetInstalled uses ParseBool, so anything other than "1", "on" or "true" reads as
            // false.
            if (unitData.TryGetValue("DUET_INSTALLED", out var duetInstalled))
                this.DuetInstalled = duetInstalled.ParseBool();

            // MAC, firmware, ID, model and serial strings are stored exactly as received, with no
            // trimming or validation.
            if (unitData.TryGetValue("MAC_ADDRESS", out var macAddress))
                this.MacAddress = macAddress;

            if (unitData.TryGetValue("FIRMWARE", out var firmware))
                this.Firmware = firmware;

            if (unitData.TryGetValue("FIRMWARE_DATE", out var firmwareDate))
                this.FirmwareDate = firmwareDate;

            if (unitData.TryGetValue("ID", out var id))
                this.Id = id;

            if (unitData.TryGetValue("MODEL", out var model))
                this.Model = model;

            if (unitData.TryGetValue("SERIAL", out var serial))
                this.Serial = serial;
            
            // Returns true only if some value differed, so resending identical data returns false.
            return this.ChangedSinceUpdate;
        }
    }
}
