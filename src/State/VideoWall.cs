/*
 * Keeps the video-wall layout last reported by the unit: grid size, this tile's place in it,
 * picture sizes, rotation, stretch and the enabled and active flags. ProcessNewData takes one
 * dictionary keyed without the group prefix and sends each key that is present through its setter.
 * Every setter raises one shared flag when its value really changes. The method then reads
 * ChangedSinceUpdate, which returns and clears that flag, so one call answers for its whole batch.
 */
namespace BrivoLin.State
{
    using System.Collections.Generic;

    /// <summary>
    /// Holds the last reported video-wall layout, with change tracking.
    /// </summary>
    public class VideoWall
    {
        private ushort _column;
        private ushort _maxColumns;
        private ushort _maxRows;
        private ushort _overallHeight;
        private ushort _overallWidth;
        private ushort _row;
        private ushort _visibleHeight;
        private ushort _visibleWidth;
        /// <summary>
        /// Zero is the None member, which matches the unit's "0" for an unrotated tile.
        /// </summary>
        private VideoWallRotation _rotate;
        /// <summary>
        /// NotSet until a STRETCH key arrives.
        /// </summary>
        private VideoWallStretch _stretch;
        private bool _enabled;
        private bool _active;
        private bool _changedSinceUpdate;

        internal VideoWall() { }

        public ushort Column
        {
            get => this._column;
            internal set
            {
                // Only a different value raises the shared flag. All twelve setters work this way,
                // so a report equal to the stored state changes nothing.
                if (this._column != value)
                    this._changedSinceUpdate = true;

                this._column = value;
            }
        }

        public ushort MaxColumns
        {
            get => this._maxColumns;
            internal set
            {
                if (this._maxColumns != value)
                    this._changedSinceUpdate = true;

                this._maxColumns = value;
            }
        }

        public ushort MaxRows
        {
            get => this._maxRows;
            internal set
            {
                if (this._maxRows != value)
                    this._changedSinceUpdate = true;

                this._maxRows = value;
            }
        }

        public ushort OverallHeight
        {
            get => this._overallHeight;
            internal set
            {
                if (this._overallHeight != value)
                    this._changedSinceUpdate = true;

                this._overallHeight = value;
            }
        }

        public ushort OverallWidth
        {
            get => this._overallWidth;
            internal set
            {
                if (this._overallWidth != value)
                    this._changedSinceUpdate = true;

                this._overallWidth = value;
            }
        }

        public ushort Row
        {
            get => this._row;
            internal set
            {
                if (this._row != value)
                    this._changedSinceUpdate = true;

                this._row = value;
            }
        }

        public ushort VisibleHeight
        {
            get => this._visibleHeight;
            internal set
            {
                if (this._visibleHeight != value)
                    this._changedSinceUpdate = true;

                this._visibleHeight = value;
            }
        }

        public ushort VisibleWidth
        {
            get => this._visibleWidth;
            internal set
            {
                if (this._visibleWidth != value)
                    this._changedSinceUpdate = true;

                this._visibleWidth = value;
            }
        }

        public VideoWallRotation Rotate
        {
            get => this._rotate;
            internal set
            {
                if (this._rotate != value)
                    this._changedSinceUpdate = true;

                this._rotate = value;
            }
        }

        public VideoWallStretch Stretch
        {
            get => this._stretch;
            internal set
            {
                if (this._stretch != value)
                    this._changedSinceUpdate = true;

                this._stretch = value;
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

        public bool Active
        {
            get => this._active;
            internal set
            {
                if (this._active != value)
                    this._changedSinceUpdate = true;

                this._active = value;
            }
        }

        /// <summary>
        /// Returns and clears the flag; reading it anywhere but at the end of ProcessNewData hides
        /// those changes from that call's result.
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
        /// Absent keys keep their previous values. Non-numeric sizes are stored as 0, and the
        /// rotation is read in degrees. Returns whether anything changed.
        /// </summary>
        internal bool ProcessNewData(IReadOnlyDictionary<string, string> videoWallData)
        {
            // Sizes and positions are parsed as ushort, e.g. "1920" gives 1920, and each key is
            // optional.
            if (videoWallData.TryGetValue("COLUMN", out var column))
                this.Column = column.ParseUShort();

            if (videoWallData.TryGetValue("MAX_COLUMNS", out var maxColumns))
                this.MaxColumns = maxColumns.ParseUShort();

            if (videoWallData.TryGetValue("MAX_ROWS", out var maxRows))
                this.MaxRows = maxRows.ParseUShort();

            if (videoWallData.TryGetValue("OVERALL_HEIGHT", out var overallHeight))
                this.OverallHeight = overallHeight.ParseUShort();

            if (videoWallData.TryGetValue("OVERALL_WIDTH", out var overallWidth))
                this.OverallWidth = overallWidth.ParseUShort();

            if (videoWallData.TryGetValue("ROW", out var row))
                this.Row = row.ParseUShort();

            if (videoWallData.TryGetValue("VISIBLE_HEIGHT", out var visibleHeight))
                this.VisibleHeight = visibleHeight.ParseUShort();

            if (videoWallData.TryGetValue("VISIBLE_WIDTH", out var visibleWidth))
                this.VisibleWidth = visibleWidth.ParseUShort();

            // The enum members carry the degree values (90, 180, 270), so the text is matched by
            // number. The fallback is None, the same as a reported 0, so unrecognised text reads
            // as no rotation.
            if (videoWallData.TryGetValue("ROTATE", out var rotate))
                this.Rotate = rotate.ParseEnum(VideoWallRotation.None);

            // Unlike rotation, stretch has its own NotSet for text that matches no member.
            if (videoWallData.TryGetValue("STRETCH", out var stretch))
                this.Stretch = stretch.ParseEnum(VideoWallStretch.NotSet);

            // Enabled and Active are separate flags; the tests see Active turn on with
            // ActivateVideoWall and off with DeactivateVideoWall.
            if (videoWallData.TryGetValue("ENABLED", out var enabled))
                this.Enabled = enabled.ParseBool();

            if (videoWallData.TryGetValue("ACTIVE", out var active))
                this.Active = active.ParseBool();

            // One result for all twelve keys: a report that changes only ROW returns true, and the
            // same report again returns false.
            return this.ChangedSinceUpdate;
        }
    }
}
