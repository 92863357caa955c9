/*
 * Tests the named-queue registry on JQController and the Trigger of JQEventQueue. The registry can
 * create queues, share one queue under a second name, look queues up and remove them. Trigger is
 * expected to stay set while items remain.
 */
using System;
using Xunit;

namespace JQFramework.Tests
{
    public class QueueTests
    {
        [Fact]
        public void NamedQueuesAreCreatedSharedFoundAndRemoved()
        {
            JQController controller = new JQController();
            JQMessageQueue results = controller.CreateNamedQueue("Results");
            // The second argument registers an existing queue under another name and returns that
            // same instance.
            Assert.Same(results, controller.CreateNamedQueue("Copy", results));
            Assert.Same(results, controller.GetNamedQueue("Copy"));
            Assert.True(controller.NamedQueueExists("Results"));

            // A name that already exists throws, whether the call would create a new queue or
            // share one.
            Assert.Throws<JQException>(() => controller.CreateNamedQueue("Results"));
            Assert.Throws<JQException>(() => controller.CreateNamedQueue("Copy", new JQMessageQueue()));

            controller.RemoveNamedQueue("Results");
            Assert.False(controller.NamedQueueExists("Results"));
            // Removing one name leaves the other name bound to the same queue.
            Assert.Same(results, controller.GetNamedQueue("Copy"));
            Assert.Throws<JQException>(() => controller.GetNamedQueue("Results"));
            Assert.Throws<JQException>(() => controller.RemoveNamedQueue("Results"));
        }

        [Fact]
        public void TriggerIsSetWhileItemsRemain()
        {
            JQEventQueue<int> queue = new JQEventQueue<int>();
            // WaitOne(0) checks the signal without blocking.
            Assert.False(queue.Trigger.WaitOne(0));
            queue.Enqueue(1);
            queue.Enqueue(2);
            Assert.True(queue.Trigger.WaitOne(0));
            Assert.Equal(1, queue.Dequeue());
            // One item is still queued, so Trigger stays set, and it clears only after the last
            // item is dequeued.
            Assert.True(queue.Trigger.WaitOne(0));
            Assert.Equal(2, queue.Dequeue());
            Assert.False(queue.Trigger.WaitOne(0));
            queue.Enqueue(3);
            // Clear also resets Trigger, as the final assert shows.
            queue.Clear();
            Assert.Empty(queue);
            Assert.False(queue.Trigger.WaitOne(0));
        }
    }
}
