using System;
using System.Net;

namespace JQFramework
{
    /// <summary>
    /// JQPacket is a class from which all other communication classes inherit from.
    /// </summary>
    [Serializable]
    public abstract class JQPacket
    {
        /// <summary>
        /// Both endpoints may be null; nothing in this library sets them.
        /// </summary>
        public IPEndPoint From;
        public IPEndPoint To;
    }
}
