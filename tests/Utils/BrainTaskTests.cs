/*
 * Tests BrainTask, which is created as a child of BrainTask.Root: a timeout that stops a running
 * body, starting a finished task again, and printing a task tree through TreeNodeDisplayer.
 */
using System;
using System.Diagnostics;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    public class BrainTaskTests
    {
        [Fact]
        public void ATimeoutStopsARunningTaskAfterItsDelay()
        {
            BrainTask task = BrainTask.Root.AddBrainTask("Timeout test");
            var watch = Stopwatch.StartNew();
            long stoppedAt = -1;
            // The body waits up to 10 s for a stop request and records when it came.
            task.Start(() => { task.WaitStop(10000); stoppedAt = watch.ElapsedMilliseconds; });
            task.SetTimeout(1000);
            task.WaitEnd(TimeSpan.FromSeconds(15));
            // A range of 900 to 2500 ms shows the one-second timeout ended the wait, not the 10 s
            // limit.
            Assert.InRange(stoppedAt, 900, 2500);
        }

        [Fact]
        public void ATaskStartedAgainRunsAgain()
        {
            BrainTask task = BrainTask.Root.AddBrainTask("Restart test");
            task.Start(() => { });
            task.WaitEnd();
            // The body blocks until stopped, so IsRunning is true on the second start.
            task.Start(() => task.WaitStop(10000));
            Assert.True(task.IsRunning());
            task.Stop();
            Assert.True(task.WaitEnd());
        }

        [Fact]
        public void ATreeWithAWideLastChildPrints()
        {
            BrainTask parent = BrainTask.Root.AddBrainTask("parent");
            BrainTask first = parent.AddBrainTask("a");
            BrainTask last = parent.AddBrainTask(new string('b', 30));
            // The parent's label is two characters wider than its children together.
            int children = first.ToString().Length + last.ToString().Length + 4;
            // Emptying the name first measures what ToString adds around a name, so the new name
            // makes the parent's label exactly children characters long.
            parent.Name = "";
            parent.Name = new string('p', children - parent.ToString().Length);

            // The test passes as long as printing does not throw.
            TreeNodeDisplayer<BrainTask>.Print(parent);
            // parent was never started, so WaitEnd here is called on a task that never ran.
            parent.WaitEnd();
        }
    }
}
