using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Net;

using JQFramework;

namespace JQFramework
{
    /// <summary>
    /// Modes that a JQController can have.
    /// </summary>
    public enum JQControllerMode
    {
        /// <summary>
        /// A Single Controller is only going to be able to run local jobs.
        /// </summary>
        Single,
        /// <summary>
        /// A Confiured Controller has an external list of nodes (connections) to contact.
        /// </summary>
        Configured,
        /// <summary>
        /// A LocalNetwork Controller is broadcasting "I Exist" packages every x seconds and is listening for other nodes to broadcast their existance.
        /// </summary>
        LocalNetwork,
        /// <summary>
        /// A Tracker Controller connects to a centralized list to find nodes to communicate with.
        /// </summary>
        Tracker
    }
    /// <summary>
    /// For internal use only
    /// </summary>
    public enum JQControllerRunStatus
    {
        /// <summary>
        /// Stopped is the default value, so a new controller can be started.
        /// </summary>
        Stopped,
        Running,
        Paused
    }
    /// <summary>
    /// This is the class that manages the execution of JQobs and communications
    /// </summary>
    public class JQController
    {
        private List<JQNode> _connections = new List<JQNode>();
        /// <summary>
        /// Checked only when a pending job is dispatched; lowering it never interrupts running
        /// jobs.
        /// </summary>
        private int _maxconcurrent = 20;
        private int _port;
        private Thread _main;

        private Dictionary<string, JQMessageQueue> _namedqueues = new Dictionary<string, JQMessageQueue>();
        private List<Thread> _workers = new List<Thread>();
        private JQControllerMode _mode;
        private List<JQJob> _waiting = new List<JQJob>();
        /// <summary>
        /// Its trigger stays set while jobs remain, so the scheduler wakes again to dispatch the
        /// next one.
        /// </summary>
        private JQEventQueue<JQJob> _pending = new JQEventQueue<JQJob>();
        /// <summary>
        /// Maps each job to its worker thread so completion can remove both entries.
        /// </summary>
        private Dictionary<JQJob, Thread> _running = new Dictionary<JQJob, Thread>();
        private JQEventQueue<JQJob> _finished = new JQEventQueue<JQJob>();
        private JQEventQueue<JQJob> _failed = new JQEventQueue<JQJob>();
        private ManualResetEvent _stop = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset events wake the scheduler once for each Pause or Continue call.
        /// </summary>
        private AutoResetEvent _pause = new AutoResetEvent(false);
        private AutoResetEvent _continue = new AutoResetEvent(false);
        private JQControllerRunStatus _runstatus;
        private List<string> _trackerurl = new List<string>();
        private List<IPEndPoint> _configuredconnections = new List<IPEndPoint>();

        /// <summary>
        /// Gets the list of all the connections that this Controller has with external nodes.
        /// </summary>
        public List<JQNode> Connections
        {
            get
            {
                return _connections;
            }
        }
        /// <summary>
        /// Gets and Sets the list of nodes that must be contacted using it's exact IP Address and Port in the case that this Controller is in Configured Mode.
        /// </summary>
        public List<IPEndPoint> ConfiguredConnections
        {
            get
            {
                return _configuredconnections;
            }
            set
            {
                _configuredconnections = value;
            }
        }
        /// <summary>
        /// Gets or sets the URL(s) of a connection(s) to a tracker in the case that this Controller is in Tracker Mode.
        /// </summary>
        public List<string> TrackerURL
        {
            get
            {
                return _trackerurl;
            }
            set
            {
                _trackerurl = value;
            }
        }
        /// <summary>
        /// Fired when the job finished. This event may also be fired by the similar event in a job as this just triggers the submission of the completed job to the finish queue.
        /// </summary>
        public event JQEvent JobFinished;
        /// <summary>
        /// Fired when the job fails with an error. This event may also be fired by the a similar event in a job as this just triggers the submission of the failed job to the failed queue.
        /// </summary>
        public event JQEvent JobFailed;
        /// <summary>
        /// Gets the Run Status of this JQcontroller object.
        /// </summary>
        public JQControllerRunStatus RunStatus
        {
            get
            {
                return _runstatus;
            }
        }
        /// <summary>
        /// Starts execution.
        /// </summary>
        public void Start()
        {
            if (_runstatus != JQControllerRunStatus.Stopped)
            {
                throw new InvalidOperationException("Controller is Running or Paused.");
            }

            _main = new Thread(new ThreadStart(_scheduler));
            _main.IsBackground = true;
            _main.SetApartmentState(ApartmentState.MTA);
            _main.Start();

            // Set after the thread starts, so the scheduler could briefly observe Stopped.
            _runstatus = JQControllerRunStatus.Running;
        }
        /// <summary>
        /// Pauses Execution.
        /// </summary>
        public void Pause()
        {
            if (_runstatus != JQControllerRunStatus.Running)
            {
                throw new InvalidOperationException("Controller is already Paused or Stopped");
            }

            // The status changes to Paused only once the scheduler handles the signal.
            _pause.Set();
        }
        /// <summary>
        /// Continues Execution.
        /// </summary>
        public void Continue()
        {
            if (_runstatus != JQControllerRunStatus.Paused)
            {
                throw new InvalidOperationException("Controller is not Paused");
            }
            _continue.Set();
        }
        /// <summary>
        /// Stops Execution.
        /// </summary>
        public void Stop()
        {
            if (_runstatus == JQControllerRunStatus.Stopped)
            {
                throw new InvalidOperationException("Controller is already Stopped");
            }

            // The scheduler resets this after draining, so the controller can be started again.
            _stop.Set();
        }
        /// <summary>
        /// Creates a JQMessageQueue object and returns it's reference.
        /// </summary>
        /// <param name="name">A string that identifies the queue like: 'LocalResults' </param>
        /// <returns>A reference to the JQMessageQueue object.</returns>
        public JQMessageQueue CreateNamedQueue(string name)
        {
            // Duplicate names throw JQException instead of replacing the existing queue.
            if (!_namedqueues.ContainsKey(name))
            {
                JQMessageQueue queue = new JQMessageQueue();
                _namedqueues[name] = queue;
                return queue;
            }
            else
            {
                throw new JQException("Queue '" + name + "' Already Exists");
            }
        }
        /// <summary>
        /// Creates a JQMessageQueue and returns it's reference.
        /// </summary>
        /// <param name="name">A string that identifies the queue like: 'Results'.</param>
        /// <param name="queue">A reference to an existing JQMessageQueue</param>
        /// <returns>A reference to the JQMessageQueue object</returns>
        public JQMessageQueue CreateNamedQueue(string name, JQMessageQueue queue)
        {
            if (!_namedqueues.ContainsKey(name))
            {
                // The caller's queue is stored as given, so the same queue can be shared under
                // several names.
                _namedqueues[name] = queue;
                return queue;
            }
            else
            {
                throw new JQException("Queue '" + name + "' Already Exists");
            }

        }
        /// <summary>
        /// Gets the reference for an already created Named Queue.
        /// </summary>
        /// <param name="name">Name of the Queue to get.</param>
        /// <returns>A reference of the JQMessageQueue.</returns>
        public JQMessageQueue GetNamedQueue(string name)
        {
            if (_namedqueues.ContainsKey(name))
            {
                return _namedqueues[name];
            }
            else
            {
                throw new JQException("Queue '" + name + "' Does Not Exist");
            }
        }
        /// <summary>
        /// Removes a Queue from the list of Named queues.
        /// </summary>
        /// <param name="name">Name of the Queue to remove.</param>
        public void RemoveNamedQueue(string name)
        {
            if (_namedqueues.ContainsKey(name))
            {
                // Only the name is dropped; jobs holding the queue still use it.
                _namedqueues.Remove(name);
            }
            else
            {
                throw new JQException("Queue '" + name + "' Does Not Exist");
            }
        }
        /// <summary>
        /// Checks to see if a queue exists.
        /// </summary>
        /// <param name="name">Name of the Queue</param>
        /// <returns>Returns true if the queue exists.</returns>
        public Boolean NamedQueueExists(string name)
        {
            return _namedqueues.ContainsKey(name);
        }
        /// <summary>
        /// Gets or Sets the Mode of the JQController.
        /// </summary>
        public JQControllerMode Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
            }
        }
        /// <summary>
        /// Gets or Sets the Maximum number of Jobs to run concurrently.
        /// </summary>
        public int MaxConcurrent
        {
            get
            {
                return _maxconcurrent;
            }
            set
            {
                _maxconcurrent = value;
            }
        }
        /// <summary>
        /// Gets or Sets the port to use to accept connections, and for sending messages to for external nodes.
        /// </summary>
        public int Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }
        /// <summary>
        /// Returns the count of jobs in the Waiting queue. ( Jobs with dependencies that have not run. )
        /// </summary>
        public int WaitingCount
        {
            get
            {
                return _waiting.Count;
            }
        }
        /// <summary>
        /// Returns the count of jobs in the Pending queue. ( Jobs that are ready to run, and waiting for an execution thread. )
        /// </summary>
        public int PendingCount
        {
            get
            {
                return _pending.Count;
            }
        }
        /// <summary>
        /// Returns the count of jobs in the Running queue. ( Jobs that are Running. )
        /// </summary>
        public int RunningCount
        {
            get
            {
                return _running.Count;
            }
        }
        /// <summary>
        /// Returns the count of jobs in the Finished queue. ( Jobs that have finished successfully. )
        /// </summary>
        public int FinishedCount
        {
            get
            {
                return _finished.Count;
            }
        }
        /// <summary>
        /// Returns the count of jobs in the Failed queue. ( Jobs that have failed with errors. )
        /// </summary>
        public int FailedCount
        {
            get
            {
                return _failed.Count;
            }
        }
        /// <summary>
        /// Schedules the execution of a job.
        /// </summary>
        /// <param name="job">The job to be scheduled</param>
        // Adds a job to the waiting list or pending queue, and sets the controller to the job.
        public void ScheduleJob(JQJob job)
        {
            // Set before queuing so the job can reach its controller when it runs.
            job.Controller = this;
            if (job.HasDependencies)
            {
                // Waiting jobs run only when a finished or failed job lists them; otherwise they
                // stay here. The scheduler thread changes this list too, so it is locked.
                lock (_waiting)
                {
                    _waiting.Add(job);
                }
            }
            else
            {
                _pending.Enqueue(job);
            }
        }
        /// <summary>
        /// Cancels the execution of a scheduled job. This will only effect jobs in the WAITING queue.
        /// </summary>
        /// <param name="job">Job to Cancel.</param>
        // Cancels a job that is in the waiting list, this wont affect jobs in the pending queue.
        public void CancelJob(JQJob job)
        {
            // Pending or running jobs are unaffected; an unknown job is ignored.
            lock (_waiting)
            {
                if (_waiting.Contains(job))
                {
                    _waiting.Remove(job);
                }
            }
        }
        // Scheduler thread routine
        private void _scheduler()
        {
            // WaitAny returns the lowest signalled index, so stop wins over pause and completions
            // are handled before new dispatches.
            WaitHandle[] handles = new WaitHandle[5];
            handles[4] = _pending.Trigger;
            handles[3] = _finished.Trigger;
            handles[2] = _failed.Trigger;
            handles[1] = _pause;
            handles[0] = _stop;

            bool running = true;
            while (running)
            {
                int result = WaitHandle.WaitAny(handles);
                switch (result)
                {
                    case 0:
                        running = false;
                        break;
                    case 4:
                        if (_pending.Count > 0)
                        {
                            // At the limit the job stays queued, and its trigger stays set so the
                            // loop wakes again.
                            if (_workers.Count < MaxConcurrent)
                            {
                                JQJob job = _pending.Dequeue();
                                Thread t = new Thread(new ParameterizedThreadStart(_workprimitive));
                                t.IsBackground = true;
                                t.SetApartmentState(ApartmentState.MTA);
                                _workers.Add(t);
                                // The job is recorded before the thread starts so a fast finish
                                // finds it in _running.
                                _running.Add(job, t);
                                t.Start(job);
                            }
                        }
                        break;
                    case 3:
                        while (_finished.Count > 0)
                        {
                            JQJob job = _finished.Dequeue();
                            // A job that reports twice, or reports without being dispatched,
                            // throws KeyNotFoundException here and ends the scheduler thread.
                            Thread t = _running[job];
                            _running.Remove(job);
                            _workers.Remove(t);
                            if (JobFinished != null)
                            {
                                // Handlers run on the scheduler thread before dependents are
                                // queued and before Dispose.
                                JobFinished(this, new JQEventArgs(job));
                            }
                            lock (_waiting)
                            {
                                foreach (JQJob startjob in job.StartsOnFinished)
                                {
                                    if (_waiting.Contains(startjob))
                                    {
                                        _waiting.Remove(startjob);
                                        _pending.Enqueue(startjob);
                                    }
                                }
                            }
                            // Dispose is called here by the scheduler; jobs must not call it
                            // themselves after reporting.
                            job.Dispose();
                            job = null;
                            t = null;
                        }
                        break;
                    case 2:
                        while (_failed.Count > 0)
                        {
                            JQJob job = _failed.Dequeue();
                            Thread t = _running[job];
                            _running.Remove(job);
                            _workers.Remove(t);
                            if (JobFailed != null)
                            {
                                JobFailed(this, new JQEventArgs(job));
                            }
                            lock (_waiting)
                            {
                                foreach (JQJob startjob in job.StartsOnError)
                                {
                                    if (_waiting.Contains(startjob))
                                    {
                                        _waiting.Remove(startjob);
                                        _pending.Enqueue(startjob);
                                    }
                                }
                            }
                            job.Dispose();
                            job = null;
                            t = null;
                        }
                        break;
                    case 1:
                        // Pausing only blocks this loop; workers already running continue.
                        _runstatus = JQControllerRunStatus.Paused;

                        {
                            WaitHandle[] waitforcontinue = new WaitHandle[2];
                            waitforcontinue[0] = _stop;
                            waitforcontinue[1] = _continue;
                            // Stop while paused just resumes the loop, and the still-set stop
                            // event then ends it on the next pass.
                            WaitHandle.WaitAny(waitforcontinue);
                            _pause.Reset();
                            _runstatus = JQControllerRunStatus.Running;
                        }

                        break;
                }
            }

            // Waiting and running entries survive stopping, and so do finished and failed jobs, so
            // that the next start frees their slots and starts their dependents; pending jobs are
            // discarded.
            _pending.Clear();
            _stop.Reset();
            _runstatus = JQControllerRunStatus.Stopped;
        }
        // Thread Routine for the threads that run Jobs
        private void _workprimitive(object args)
        {
            JQJob job = (JQJob)args;
            // Handlers are attached on the worker, so a job that reports before this point is
            // lost.
            job.Finished += new JQEvent(job_Finished);
            job.Error += new JQEvent(job_Error);
            // An exception thrown by Init or Run fails the job, as CallError would, with the
            // exception in LastException.
            try
            {
                job.Init();
                job.Run();
            }
            catch (Exception ex)
            {
                job.LastException = ex;
                _failed.Enqueue(job);
            }
        }
        // Job Error Event Handler
        private void job_Error(object Sender, JQEventArgs e)
        {
            // Runs on the reporting job's thread; the scheduler does the bookkeeping.
            _failed.Enqueue(e.Job);
        }
        // Job Finished Event Handler
        private void job_Finished(object Sender, JQEventArgs e)
        {
            _finished.Enqueue(e.Job);
        }
    }
}
