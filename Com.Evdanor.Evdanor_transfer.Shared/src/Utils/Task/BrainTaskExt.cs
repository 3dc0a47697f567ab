/*
 * Extension methods that make a null BrainTask usable: with no task, Wait only sleeps and returns
 * false, and ShouldClose and ShouldUpdate return false; with a task, they defer to WaitStop,
 * IsStop and IsUpdate.
 */
using System;
using System.Threading;

namespace Com.Evdanor.Evdanor_transfer.Utils.Task
{
    public static class BrainTaskExt
    {
        public static string GetTaskName(this BrainTask self)
        {
            return self?.ToString() ?? "";
        }

        public static bool Wait(this BrainTask task, TimeSpan delay)
        {
            var ret = false;
            if (task == null)
            {
                Thread.Sleep(delay);
            }
            else
            {
                // The cast truncates TotalMilliseconds, so a 1.9 ms delay waits 1 ms.
                ret = task.WaitStop((int)delay.TotalMilliseconds);
            }

            return ret;
        }

        public static bool Wait(this BrainTask task, int delay)
        {
            bool ret = false;
            if (task == null)
            {
                // Skips sleeping for zero or negative delays.
                if (delay > 0) Thread.Sleep(delay);
            }
            else
            {
                ret = task.WaitStop(delay);
            }

            return ret;
        }

        public static bool ShouldClose(this BrainTask task)
        {
            return task != null && task.IsStop();
        }

        public static bool ShouldUpdate(this BrainTask task)
        {
            return task != null && task.IsUpdate();
        }
    }
}
