using System;

namespace JQFramework
{
    /// <summary>
    /// Event Handler Delegate for the Job and Controller Events
    /// </summary>
    public delegate void JQEvent(object Sender, JQEventArgs e);

    /// <summary>
    /// The EventArgs for the JQEvent event, carrying the job concerned.
    /// </summary>
    public class JQEventArgs : EventArgs
    {
        /// <summary>
        /// Set by CallFinished and CallError to the reporting job.
        /// </summary>
        public JQJob Job;

        /// <summary>
        /// The job may be null here because CallFinished and CallError overwrite it.
        /// </summary>
        public JQEventArgs(JQJob job)
        {
            Job = job;
        }
    }
}
