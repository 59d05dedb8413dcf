using System.Collections.Generic;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// A message between an adapter, the context and its states: what was read from the device,
    /// what to write to it, and what a state reports.
    /// </summary>
    public class StateMessage
    {
        private BytesBuilder _RecvBuffer = new BytesBuilder();

        /// <summary>
        /// The message id to send (an id of the adapter's family).
        /// </summary>
        public int WriteMessage { get; set; }

        /// <summary>
        /// The id of the message received, or one of the program's own (MessageType).
        /// </summary>
        public int DeviceMessage { get; set; }

        /// <summary>
        /// The id received, kept so that an ACK can name it after WriteMessage is set.
        /// </summary>
        public int OriginalMessage { get; set; }

        /// <summary>
        /// What the state reports to the context (MessageType.ConnectDevice, ...).
        /// </summary>
        public int ConnectMessage { get; set; }

        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public int NumberOfPocket { get; set; }
        public int PocketNumber { get; set; }
        public DeviceInfo DeviceData { get; set; }
        public List<DeviceInfo> Gen2DeviceData { get; set; }

        /// <summary>
        /// The bytes received.
        /// </summary>
        public BytesBuilder RecvBuffer
        {
            get { return _RecvBuffer; }
        }

        public int RecvLength { get; set; }

        /// <summary>
        /// The ProgramingEvent of a reprogramming request.
        /// </summary>
        public object Tag { get; set; }

        public byte Channel { get; set; }
        public byte destination_channel { get; set; }
        public byte source_channel { get; set; }
        public PriorityLevel Priority { get; set; }
    }
}
