using System;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    /// <summary>
    /// A device that answered with its information, fired through EventSet.
    /// </summary>
    public class DetectedDeviceArgs : EventArgs
    {
        public DetectedDeviceArgs(string deviceName, string deviceType, string portName, string version, int numberOfPockets)
        {
            DeviceName = deviceName;
            DeviceType = deviceType;
            PortName = portName;
            Version = version;
            NumberOfPockets = numberOfPockets;
        }

        /// <summary>
        /// GEN2 family: gen2Tier is the type the charger reported (GEN2, GEN2V or GEN2E).
        /// </summary>
        public DetectedDeviceArgs(string deviceName, string deviceType, string portName, string version, int numberOfPockets, string gen2Tier)
            : this(deviceName, deviceType, portName, version, numberOfPockets)
        {
            Gen2Tier = gen2Tier;
        }

        public string DeviceName { get; private set; }
        public string DeviceType { get; private set; }
        public string PortName { get; private set; }
        public string Version { get; private set; }
        public int NumberOfPockets { get; private set; }
        public string Gen2Tier { get; private set; }
    }
}
