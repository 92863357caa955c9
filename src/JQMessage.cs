using System;

namespace JQFramework
{
    /// <summary>
    /// JQMessage is the packet that jobs pass to each other through their Input and Output queues.
    /// Inherit from it to carry data.
    /// </summary>
    [Serializable]
    public class JQMessage : JQPacket
    {
    }
}
