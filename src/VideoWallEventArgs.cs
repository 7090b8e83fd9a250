/*
 * Event payload for video-wall placement: a row and column within a grid sized by MaxRows and
 * MaxColumns, overall and visible sizes, rotation and stretch modes, and enabled and active flags.
 * Positions and sizes are ushort values, so they range from 0 to 65535.
 */
namespace BrivoLin
{
    using System;

    public class VideoWallEventArgs : EventArgs
    {
        public ushort Column { get; internal set; }
        public ushort MaxColumns { get; internal set; }
        public ushort MaxRows { get; internal set; }
        public ushort OverallHeight { get; internal set; }
        public ushort OverallWidth { get; internal set; }
        public VideoWallRotation Rotate { get; internal set; }
        public ushort Row { get; internal set; }
        public VideoWallStretch Stretch { get; internal set; }
        public ushort VisibleHeight { get; internal set; }
        public ushort VisibleWidth { get; internal set; }
        public bool Enabled { get; internal set; }
        public bool Active { get; internal set; }
    }
}
