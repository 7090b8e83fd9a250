// Stand-in for the maker's core library (Dorrorel_Core), which no registry serves: only the
// members that VisionarySolutionsSeries4Driver calls.
namespace Dorrorel_Core.Interfaces.Communications
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// A connection to one unit, handed to the driver by its caller.
    /// </summary>
    public interface IDorrorelCommunication
    {
        event EventHandler<DataReceivedEventArgs> DataReceived;

        event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        bool IsConnected { get; }

        void Connect();

        void Disconnect();

        Task SendAsync(string message);
    }
}
