using log4net;
using Pritatro.IMPRESReprogrammer.Loggerlib;

namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// This class is COM Port Manager
    /// </summary>
    class COMPortManager
    {
        /// <summary>
        /// Links a COM port and device name to the context that drives that device.
        /// </summary>
        public string ComName;
        public string DeviceName;
        public Context Context;

        public COMPortManager()
        {
        }
    }
}
