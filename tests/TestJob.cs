using System;
using System.Threading;
using Xunit;

namespace JQFramework.Tests
{
    /// <summary>
    /// A job whose Run calls Body on the worker thread; Body reports through Finish or Fail.
    /// </summary>
    public class TestJob : JQJob
    {
        public Action<TestJob> Body = job => job.Finish();
        public volatile bool Initialized;
        public volatile bool Ran;
        public int RunThread;
        public string Name;

        public override void Init()
        {
            Initialized = true;
        }

        public override void Run()
        {
            RunThread = Thread.CurrentThread.ManagedThreadId;
            Ran = true;
            Body(this);
        }

        public override void Dispose()
        {
        }

        public void Finish()
        {
            CallFinished(new JQEventArgs(this));
        }

        public void Fail(Exception ex)
        {
            CallError(new JQEventArgs(this), ex);
        }

        /// <summary>
        /// Polls the condition until it holds, failing after ten seconds.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
                Thread.Sleep(10);
            }
        }
    }
}
