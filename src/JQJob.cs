using System;
using System.Collections.Generic;

namespace JQFramework
{
    /// <summary>
    /// Available isolations for a job.
    /// </summary>
    /// <remarks>
    /// In the future it may be possible to create differents isolations, which is one of the uses of this type of enum.
    /// </remarks>
    public enum JQJobIsolation
    {
        /// <summary>
        /// The job is transferrable and it can be executed in the AppDomain of the controller or in an external one.
        /// </summary>
        Transferrable, 
        /// <summary>
        /// The job must be executed in a different AppDomain to the one of the controller.
        /// </summary>
        LocalOnly, 
        /// <summary>
        /// The job is transferrable and must be unloaded right after completition.
        /// </summary>
        Exclusive, 
        /// <summary>
        /// The job should only be run on a AppDomain other than the one that the controller is in and must be unloaded right after completition.
        /// </summary>
        LocalExclusive
    }
    /// <summary>
    /// A JQJob is a piece of work that has input and output.
    /// JQJob is abstract and should be inherited to create an actual Job.
    /// </summary>
    public abstract class JQJob : IDisposable
    {
        /// <summary>
        /// Set by JQController.ScheduleJob when the job is scheduled.
        /// </summary>
        private JQController _controller;
        protected JQMessageQueue _input;
        protected JQMessageQueue _output;
        private List<JQJob> _startsonfinished = new List<JQJob>();
        private List<JQJob> _startsonerror = new List<JQJob>();
        /// <summary>
        /// Decides placement at scheduling: true puts the job on the waiting list until another job
        /// names it in a start list.
        /// </summary>
        private bool _hasdependencies;
        /// <summary>
        /// Defaults to Transferrable, the first enum value; the controller never reads it.
        /// </summary>
        private JQJobIsolation _isolation;

        /// <summary>
        /// Set or Get the isolation of the Job, if this is not set the default from the derived
        /// class will be used. Please see the enumeration JQJobIsolation for details.
        /// </summary>
        public JQJobIsolation Isolation
        {
            get { return _isolation; }
            set { _isolation = value; }
        }

        /// <summary>
        /// Input MessageQueue
        /// </summary>
        public JQMessageQueue Input
        {
            get { return _input; }
            set { _input = value; }
        }
        /// <summary>
        /// Output MessageQueue
        /// </summary>
        public JQMessageQueue Output
        {
            get { return _output; }
            set { _output = value; }
        }
        /// <summary>
        /// Gets or Sets a List of Jobs that will start execution when this job has finished successfully.
        /// </summary>
        public List<JQJob> StartsOnFinished
        {
            // Jobs listed here are moved to pending only if they are still on the controller's
            // waiting list, so each starts at most once.
            get { return _startsonfinished; }
            set { _startsonfinished = value; }
        }
        /// <summary>
        /// Gets or Sets a List of Jobs that will start execution when this job has finished with an error.
        /// </summary>
        public List<JQJob> StartsOnError
        {
            // Same rule as StartsOnFinished, applied when this job reports an error.
            get { return _startsonerror; }
            set { _startsonerror = value; }
        }
        /// <summary>
        /// Returns whether or not this Job is waiting for other Jobs to finish execution before it starts.
        /// </summary>
        public bool HasDependencies
        {
            get { return _hasdependencies; }
            set { _hasdependencies = value; }
        }
        /// <summary>
        /// Returns the Controller instance that is carrying out this Job.
        /// </summary>
        public JQController Controller
        {
            get { return _controller; }
            set { _controller = value; }
        }
        /// <summary>
        /// Fired when this job finished successfully.
        /// </summary>
        public event JQEvent Finished;
        /// <summary>
        /// Fired when this job finished with errors.
        /// </summary>
        public event JQEvent Error;
        /// <summary>
        /// Initialization routine.
        /// </summary>
        public abstract void Init();
        /// <summary>
        /// Starts execution.
        /// </summary>
        public abstract void Run();
        /// <summary>
        /// Releases all the resources used by the JQJob object.
        /// </summary>
        public abstract void Dispose();
        /// <summary>
        /// Call this method to notify that this job has finished successfully.
        /// </summary>
        /// <param name="e">Event arguments to be pased to all the subscribers of the Finished Event</param>
        protected void CallFinished(JQEventArgs e)
        {
            // Clearing first keeps LastException consistent with the success outcome before
            // handlers run.
            LastException = null;
            // Handlers find the job through e.Job, whatever job the args were created with.
            e.Job = this;
            if (Finished != null)
            {
                // Runs on the caller's thread; the controller handler only queues the job, and the
                // scheduler takes it out of the running set.
                Finished(this, e);
            }
        }
        /// <summary>
        /// Call this method to notify that this job has finished with an error.
        /// </summary>
        /// <param name="e">Event arguments to be pased to all the subscribers of the Error Event</param>
        protected void CallError(JQEventArgs e, Exception ex)
        {
            // The exception is stored before handlers run, so a JobFailed handler can read it.
            LastException = ex;
            e.Job = this;
            if (Error != null)
            {
                Error(this, e);
            }
        }
        /// <summary>
        /// A reference to the last Exception Object that was thrown during execution of this job.
        /// This will be null if no exception was thrown or JQJob.CallFinished was called.
        /// </summary>
        public Exception LastException;
    }
}
