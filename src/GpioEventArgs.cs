/*
 * Event payload with the two input and two output GPIO levels plus an enabled flag, mirroring
 * State.Gpio.
 */
namespace BrivoLin
{
    using System;

    public class GpioEventArgs : EventArgs
    {
        public bool GpioIn1 { get; internal set; }
        public bool GpioIn2 { get; internal set; }
        public bool GpioOut1 { get; internal set; }
        public bool GpioOut2 { get; internal set; }
        public bool Enabled { get; internal set; }
    }
}
