/*
 * Stores the enabled flag and the levels of two GPIO inputs and two outputs, and reports whether
 * an update changed any of them. Each internal setter raises a shared flag only when the value
 * differs. ProcessNewData applies whichever keys are present and returns the flag via
 * ChangedSinceUpdate, which clears it.
 */
namespace BrivoLin.State
{
    using System.Collections.Generic;

    public class Gpio
    {
        private bool _gpioIn1;
        private bool _gpioIn2;
        private bool _gpioOut1;
        private bool _gpioOut2;
        private bool _enabled;
        /// <summary>
        /// Set by any of the five setters on a change, then read and cleared together by
        /// ChangedSinceUpdate.
        /// </summary>
        private bool _changedSinceUpdate;

        internal Gpio() {}

        public bool GpioIn1
        {
            get => this._gpioIn1;
            internal set
            {
                if (this._gpioIn1 != value)
                    this._changedSinceUpdate = true;
                
                this._gpioIn1 = value;
            }
        }

        public bool GpioIn2
        {
            get => this._gpioIn2;
            internal set
            {
                if (this._gpioIn2 != value)
                    this._changedSinceUpdate = true;
                
                this._gpioIn2 = value;
            }
        }

        public bool GpioOut1
        {
            get => this._gpioOut1;
            internal set
            {
                if (this._gpioOut1 != value)
                    this._changedSinceUpdate = true;
                
                this._gpioOut1 = value;
            }
        }

        public bool GpioOut2
        {
            get => this._gpioOut2;
            internal set
            {
                if (this._gpioOut2 != value)
                    this._changedSinceUpdate = true;
                
                this._gpioOut2 = value;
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

        /// <summary>
        /// Reading resets the flag, so it reports each change once.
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

        internal bool ProcessNewData(IReadOnlyDictionary<string, string> gpioData)
        {
            // An absent key keeps the previous value. A present one is parsed with ParseBool, so
            // "0", "off" or unexpected text all become false.
            if (gpioData.TryGetValue("ENABLED", out var enabled))
                this.Enabled = enabled.ParseBool();
      
            if (gpioData.TryGetValue("GPIO_IN1", out var gpioIn1))
                this.GpioIn1 = gpioIn1.ParseBool();
            
            if (gpioData.TryGetValue("GPIO_IN2", out var gpioIn2))
                this.GpioIn2 = gpioIn2.ParseBool();
            
            if (gpioData.TryGetValue("GPIO_OUT1", out var gpioOut1))
                this.GpioOut1 = gpioOut1.ParseBool();
            
            if (gpioData.TryGetValue("GPIO_OUT2", out var gpioOut2))
                this.GpioOut2 = gpioOut2.ParseBool();

            // True when at least one of the five values changed since the flag was last read.
            return this.ChangedSinceUpdate;
        }
    }
}
