using System;

namespace JQFramework
{
    /// <summary>
    /// Use this class as an easy way of transferring the status of a controller.
    /// </summary>
    [Serializable]
    public class JQControllerStatus
    {
        /// <summary>
        /// Plain fields for serialization; JQController never fills this class.
        /// </summary>
        public JQControllerMode Mode;
        public int MaxConcurrent;
        public int InUse;
        public int WaitingCount;
        public int PendingCount;
        public int RunningCount;
        public int FinishedCount;
        public int FailedCount;
    }
}
