/*
 * Event payload carrying only the enabled flag tracked by State.Ir.
 */
namespace BrivoLin
{
    using System;

    public class IrEventArgs : EventArgs
    {
        public bool Enabled { get; internal set; }
    }
}
