using System;

namespace RENVITIX.Common
{
    /// <summary>
    /// Generic internet host information.
    /// </summary>
    [Serializable()]
    public struct IPDPS
    {
        /// <summary>
        /// HostNameOrAddress.
        /// </summary>
        public String HostNameOrAddress;

        /// <summary>
        /// Internet port number.
        /// </summary>
        public Int32 HostPort;
    }
}
