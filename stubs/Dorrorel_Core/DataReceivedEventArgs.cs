// Stand-in for the maker's core library (Dorrorel_Core), which no registry serves: only the
// members that VisionarySolutionsSeries4Driver calls.
namespace Dorrorel_Core.Interfaces.Communications
{
    using System;

    public class DataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The text received.
        /// </summary>
        public string String { get; set; }
    }
}
