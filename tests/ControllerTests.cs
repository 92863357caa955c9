/*
 * Tests JQController: scheduling onto worker threads, failure reports, jobs that start dependents,
 * cancelling, run-status changes, restarting, the concurrency limit and message passing between
 * jobs. Worker threads and controller events append lines such as "ran x", "finished x" and
 * "failed x" to one shared list under a lock. Each test polls that list with TestJob.WaitFor and
 * compares the positions of lines to check order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace JQFramework.Tests
{
    public class ControllerTests
    {
        private class NumberMessage : JQMessage
        {
            public int Number;
        }

        /// <summary>
        /// The list is written from worker threads and read by the test thread, so every access
        /// locks it. The position of a line gives the order in which events happened.
        /// </summary>
        private readonly List<string> _events = new List<string>();

        /// <summary>
        /// The handlers cast e.Job to TestJob, so only TestJob instances may be scheduled on
        /// controllers made here.
        /// </summary>
        private JQController NewController()
        {
            JQController controller = new JQController();
            controller.JobFinished += (sender, e) => Record("finished " + ((TestJob)e.Job).Name);
            controller.JobFailed += (sender, e) => Record("failed " + ((TestJob)e.Job).Name);
            return controller;
        }

        private void Record(string line)
        {
            lock (_events)
            {
                _events.Add(line);
            }
        }

        /// <summary>
        /// This returns -1 when the line is absent, which is why the wait conditions test for &gt;=
        /// 0.
        /// </summary>
        private int IndexOf(string line)
        {
            lock (_events)
            {
                return _events.IndexOf(line);
            }
        }

        /// <summary>
        /// The returned job records "ran name" and then calls the body it had before. A test that
        /// later assigns Body replaces this wrapper, and that job then records no "ran" line.
        /// </summary>
        private TestJob Job(string name)
        {
            TestJob job = new TestJob { Name = name };
            // The current delegate is captured first, so the wrapper calls the old body. Calling
            // j.Body instead would call the wrapper itself again.
            Action<TestJob> finish = job.Body;
            job.Body = j => { Record("ran " + name); finish(j); };
            return job;
        }

        [Fact]
        public void ScheduledJobRunsOnAWorkerAndReports()
        {
            JQController controller = NewController();
            TestJob ok = Job("ok");
            TestJob bad = new TestJob { Name = "bad" };
            Exception error = new Exception("broken");
            // Bad reports through Fail. Throws lets an exception escape, and the test expects that
            // exact exception as its LastException with a "failed throws" report.
            bad.Body = j => j.Fail(error);
            TestJob throws = new TestJob { Name = "throws" };
            Exception thrown = new Exception("thrown");
            throws.Body = j => { throw thrown; };

            controller.ScheduleJob(ok);
            controller.ScheduleJob(bad);
            controller.ScheduleJob(throws);
            // All three jobs are still pending because the controller has not been started.
            Assert.Equal(3, controller.PendingCount);
            controller.Start();
            TestJob.WaitFor(() => IndexOf("finished ok") >= 0 && IndexOf("failed bad") >= 0
                && IndexOf("failed throws") >= 0);

            Assert.True(ok.Initialized);
            // Run must execute on a thread other than the test thread.
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, ok.RunThread);
            Assert.Null(ok.LastException);
            Assert.Same(error, bad.LastException);
            Assert.Same(thrown, throws.LastException);
            controller.Stop();
        }

        [Fact]
        public void DependentJobsWaitForTheirStartAndCancelledOnesNeverRun()
        {
            JQController controller = NewController();
            controller.MaxConcurrent = 1;
            TestJob first = Job("first");
            TestJob afterFirst = Job("afterFirst");
            TestJob cancelled = Job("cancelled");
            TestJob failing = new TestJob { Name = "failing" };
            failing.Body = j => j.Fail(new Exception("broken"));
            TestJob afterError = Job("afterError");
            foreach (TestJob dependent in new[] { afterFirst, cancelled, afterError })
            {
                // The dependents are scheduled before any job links to them, and they count as
                // waiting, which gives 3 below.
                dependent.HasDependencies = true;
                controller.ScheduleJob(dependent);
            }
            // MaxConcurrent 1 runs a wrongly started cancelled job before afterFirst.
            first.StartsOnFinished.Add(cancelled);
            first.StartsOnFinished.Add(afterFirst);
            failing.StartsOnError.Add(afterError);
            Assert.Equal(3, controller.WaitingCount);
            // Cancel takes cancelled out of the waiting count. Cancelled stays in first's
            // StartsOnFinished, and the test expects it never to run.
            controller.CancelJob(cancelled);
            Assert.Equal(2, controller.WaitingCount);

            controller.Start();
            // This checks that scheduling also works after Start.
            controller.ScheduleJob(first);
            TestJob.WaitFor(() => IndexOf("finished afterFirst") >= 0);
            // Failing is scheduled only after afterFirst has finished, so the error path runs on
            // its own.
            controller.ScheduleJob(failing);
            TestJob.WaitFor(() => IndexOf("finished afterError") >= 0);

            // "finished first" comes from the JobFinished handler and "ran afterFirst" from
            // afterFirst's body, so a smaller index proves the report came before the dependent
            // started.
            Assert.True(IndexOf("finished first") < IndexOf("ran afterFirst"));
            Assert.True(IndexOf("failed failing") < IndexOf("ran afterError"));
            Assert.False(cancelled.Ran);
            // Zero means afterFirst and afterError both left the waiting set once they were
            // started.
            Assert.Equal(0, controller.WaitingCount);
            controller.Stop();
        }

        [Fact]
        public void RunStatusFollowsStartPauseContinueStop()
        {
            JQController controller = new JQController();
            Assert.Equal(JQControllerRunStatus.Stopped, controller.RunStatus);
            // From Stopped, Pause, Continue and Stop are all expected to throw.
            Assert.Throws<InvalidOperationException>(() => controller.Pause());
            Assert.Throws<InvalidOperationException>(() => controller.Continue());
            Assert.Throws<InvalidOperationException>(() => controller.Stop());

            controller.Start();
            Assert.Equal(JQControllerRunStatus.Running, controller.RunStatus);
            Assert.Throws<InvalidOperationException>(() => controller.Start());
            Assert.Throws<InvalidOperationException>(() => controller.Continue());

            controller.Pause();
            // The status is polled rather than asserted at once, allowing Paused to be reached
            // after Pause returns.
            TestJob.WaitFor(() => controller.RunStatus == JQControllerRunStatus.Paused);
            Assert.Throws<InvalidOperationException>(() => controller.Pause());
            Assert.Throws<InvalidOperationException>(() => controller.Start());

            controller.Continue();
            TestJob.WaitFor(() => controller.RunStatus == JQControllerRunStatus.Running);
            controller.Stop();
            TestJob.WaitFor(() => controller.RunStatus == JQControllerRunStatus.Stopped);
        }

        [Fact]
        public void RestartedControllerRunsNewJobs()
        {
            JQController controller = NewController();
            // One slot: a finished job dropped at Stop would keep it, and its dependent would wait.
            controller.MaxConcurrent = 1;
            ManualResetEvent gate = new ManualResetEvent(false);
            TestJob slow = Job("slow");
            TestJob afterSlow = Job("afterSlow");
            afterSlow.HasDependencies = true;
            slow.StartsOnFinished.Add(afterSlow);
            controller.ScheduleJob(afterSlow);
            Action<TestJob> finish = slow.Body;
            slow.Body = j =>
            {
                // The gate holds slow inside Run for up to ten seconds, so Pause takes effect
                // while it is still running.
                gate.WaitOne(TimeSpan.FromSeconds(10));
                finish(j);
            };
            controller.ScheduleJob(slow);
            controller.Start();
            // Ran is set before Body is called, so slow is blocked in the gate here.
            TestJob.WaitFor(() => slow.Ran);
            controller.Pause();
            TestJob.WaitFor(() => controller.RunStatus == JQControllerRunStatus.Paused);
            // Slow is released only after the controller is paused, so it finishes while paused,
            // and FinishedCount then reaches 1.
            gate.Set();
            TestJob.WaitFor(() => controller.FinishedCount == 1);
            controller.Stop();
            TestJob.WaitFor(() => controller.RunStatus == JQControllerRunStatus.Stopped);

            // After the restart, both a newly scheduled job and afterSlow, which was linked before
            // the Stop, are expected to finish.
            controller.Start();
            controller.ScheduleJob(Job("next"));
            TestJob.WaitFor(() => IndexOf("finished next") >= 0 && IndexOf("finished afterSlow") >= 0);
            controller.Stop();
        }

        [Fact]
        public void MaxConcurrentBoundsRunningJobs()
        {
            JQController controller = NewController();
            controller.MaxConcurrent = 2;
            ManualResetEvent gate = new ManualResetEvent(false);
            object sync = new object();
            // Current counts bodies inside the gate, most keeps the peak of current, and entered
            // counts bodies that have started.
            int current = 0, most = 0, entered = 0;
            for (int i = 0; i < 4; i++)
            {
                TestJob job = Job("job" + i);
                job.Body = j =>
                {
                    lock (sync)
                    {
                        entered++;
                        // Current is incremented before Max, so the peak includes this job. For
                        // example, a second concurrent entry gives most = 2.
                        most = Math.Max(most, ++current);
                    }
                    gate.WaitOne(TimeSpan.FromSeconds(10));
                    lock (sync)
                    {
                        current--;
                    }
                    j.Finish();
                };
                controller.ScheduleJob(job);
            }

            controller.Start();
            // With a limit of 2, two bodies block in the gate, and the other two stay pending.
            TestJob.WaitFor(() => { lock (sync) { return entered == 2; } });
            Assert.Equal(2, controller.PendingCount);
            gate.Set();
            // These bodies replace the wrapper from Job, so the four lines are the four "finished"
            // reports only.
            TestJob.WaitFor(() => { lock (_events) { return _events.Count == 4; } });
            // A peak of 2 shows the limit was never exceeded.
            Assert.Equal(2, most);
            controller.Stop();
        }

        [Fact]
        public void JobsPassMessagesThroughQueues()
        {
            JQController controller = NewController();
            TestJob producer = new TestJob { Name = "producer", Output = new JQMessageQueue() };
            producer.Body = j =>
            {
                j.Output.Enqueue(new NumberMessage { Number = 21 });
                j.Finish();
            };
            TestJob doubler = new TestJob { Name = "doubler", HasDependencies = true };
            // Doubler reads the queue that producer writes, and producer's finish is what starts
            // it.
            doubler.Input = producer.Output;
            doubler.Output = controller.CreateNamedQueue("Results");
            doubler.Body = j =>
            {
                // The body dequeues without checking. It relies on producer having enqueued before
                // it finished.
                NumberMessage message = (NumberMessage)j.Input.Dequeue();
                j.Output.Enqueue(new NumberMessage { Number = message.Number * 2 });
                j.Finish();
            };
            producer.StartsOnFinished.Add(doubler);

            controller.ScheduleJob(doubler);
            controller.ScheduleJob(producer);
            controller.Start();
            JQMessageQueue results = controller.GetNamedQueue("Results");
            // Trigger is signalled once the named queue holds an item, and here that item is 21 *
            // 2 = 42.
            Assert.True(results.Trigger.WaitOne(TimeSpan.FromSeconds(10)));
            Assert.Equal(42, ((NumberMessage)results.Dequeue()).Number);
            // Doubler's Dequeue emptied the queue between the two jobs.
            Assert.Empty(producer.Output);
            controller.Stop();
        }
    }
}
