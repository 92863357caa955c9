using System;
using System.Collections.Generic;
using System.Text;

namespace JQFramework
{
    /// <summary>
    /// This class contains the definition of a command Parameter to be used with the JQCommand class.
    /// </summary>
    [Serializable]
    public class JQCommandParam
    {
        /// <summary>
        /// Name of the command parameter.
        /// </summary>
        public string Name;
        /// <summary>
        /// Value of the command parameter.
        /// </summary>
        public string Value;
        /// <summary>
        /// Returns the parameter and value in a printable form.
        /// </summary>
        /// <returns>String with the command = value.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Name);
            sb.Append(" = ");
            sb.Append(Value);
            return sb.ToString();
        }
        public override int GetHashCode()
        {
            // Name and Value must be non-null or this throws; equal Name and Value strings hash to
            // zero.
            return Name.GetHashCode() ^ Value.GetHashCode();
        }
    }
    /// <summary>
    /// JQCommand is a class for sending command messages between nodes.
    /// </summary>
    [Serializable]
    public class JQCommand : JQPacket
    {
        /// <summary>
        /// Name of the command
        /// </summary>
        public string CommandName;
        /// <summary>
        /// Collection of parameters Name=Value
        /// </summary>
        public List<JQCommandParam> CommandParams;
    }
}
