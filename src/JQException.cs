using System;

namespace JQFramework
{
    /// <summary>
    /// An exception type for use with JQFramework.
    /// </summary>
    public class JQException : Exception
    {
        /// <summary>
        /// Thrown by named-queue operations for duplicate or missing names.
        /// </summary>
        public JQException(string message) : base(message)
        {

        }

    }
}
