/*
 * Runs two squaring jobs and one failing job on a JQController, then sends a command through a
 * JQNode to a local TCP listener. The second squaring job is held back until the first finishes.
 * Both squaring jobs write to one shared named queue. A countdown waits for one finish-or-fail
 * report per job before the results are read. The listener then accepts the node's connection and
 * reads the command back with BinaryFormatter, showing what a remote node would receive.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using JQFramework;

namespace JQFramework.Example
{
    /// <summary>
    /// A message that carries one number between jobs.
    /// </summary>
    [Serializable]
    public class NumberMessage : JQMessage
    {
        public int Number;
    }

    /// <summary>
    /// Writes the square of its number to its Output queue.
    /// </summary>
    public class SquareJob : JQJob
    {
        private int _number;

        public SquareJob(int number)
        {
            _number = number;
        }

        public override void Init()
        {
        }

        public override void Run()
        {
            // With a number of 3 this enqueues 9. Output is the queue Main assigns before
            // scheduling.
            Output.Enqueue(new NumberMessage { Number = _number * _number });
            // The message is enqueued before the finish report, on the same thread. So once Main's
            // countdown reaches zero, the result is already in the queue.
            CallFinished(new JQEventArgs(this));
        }

        public override void Dispose()
        {
        }

        public override string ToString()
        {
            return "SquareJob(" + _number + ")";
        }
    }

    /// <summary>
    /// Reports an error as soon as it runs.
    /// </summary>
    public class FailingJob : JQJob
    {
        public override void Init()
        {
        }

        public override void Run()
        {
            // Main's JobFailed handler prints LastException.Message, so it prints "nothing to do"
            // for this job.
            CallError(new JQEventArgs(this), new InvalidOperationException("nothing to do"));
        }

        public override void Dispose()
        {
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            JQController controller = new JQController();
            JQMessageQueue results = controller.CreateNamedQueue("Results");
            // The count is three, one per scheduled job. Each handler signals once per report, so
            // Wait returns only after first, second and the failing job have all reported.
            CountdownEvent done = new CountdownEvent(3);
            controller.JobFinished += (sender, e) =>
            {
                Console.WriteLine("Finished: " + e.Job);
                done.Signal();
            };
            controller.JobFailed += (sender, e) =>
            {
                Console.WriteLine("Failed: " + e.Job + " (" + e.Job.LastException.Message + ")");
                done.Signal();
            };

            SquareJob first = new SquareJob(3) { Output = results };
            // HasDependencies keeps second waiting after it is scheduled. It runs only when first
            // starts it through StartsOnFinished.
            SquareJob second = new SquareJob(4) { Output = results, HasDependencies = true };
            first.StartsOnFinished.Add(second);
            // Second is scheduled before first. The dependency, not the order of scheduling, makes
            // it run second.
            controller.ScheduleJob(second);
            controller.ScheduleJob(first);
            controller.ScheduleJob(new FailingJob());
            controller.Start();
            // After this returns, results holds 9 then 16, because second only starts once first
            // has finished.
            done.Wait();

            int count = 0;
            // This drains the queue, leaving count at 2.
            while (results.Count > 0)
            {
                Console.WriteLine("Result: " + ((NumberMessage)results.Dequeue()).Number);
                count++;
            }
            controller.Stop();

            // The listener stands for the remote node that a JQNode sends its packets to.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The listener was bound to port 0, so LocalEndpoint carries the port the system
            // chose.
            JQNode node = new JQNode((IPEndPoint)listener.LocalEndpoint);
            // The command is handed over before Connect. It is read on the accepted connection
            // below.
            node.Send(new JQCommand
            {
                CommandName = "ResultsRead",
                CommandParams = new List<JQCommandParam> { new JQCommandParam { Name = "Count", Value = count.ToString() } }
            });
            node.Connect();
            using (TcpClient remote = listener.AcceptTcpClient())
            {
                // Deserialize blocks until the node has written one whole serialized command.
                JQCommand command = (JQCommand)new BinaryFormatter().Deserialize(remote.GetStream());
                Console.WriteLine("Remote node read: " + command.CommandName + " (" + command.CommandParams[0] + ")");
                node.Disconnect();
            }
            listener.Stop();
        }
    }
}
