using System;
using System.Threading;

namespace Com.Evdanor.Evdanor_transfer.Utils.Task
{
    public static class BrainTaskExt
    {
        /// <summary>
        /// A null task yields an empty name instead of throwing, so the exception constructors
        /// accept a null task.
        /// </summary>
        public static string GetTaskName(this BrainTask self)
        {
            return self?.ToString() ?? "";
        }

        /// <summary>
        /// With no task this just sleeps and returns false. Otherwise it returns WaitStop's result,
        /// with the TimeSpan truncated to whole milliseconds.
        /// </summary>
        public static bool Wait(this BrainTask x, TimeSpan y)
        {
            var ret = false;
            if (x == null)
            {
                Thread.Sleep(y);
            }
            else
            {
                ret = x.WaitStop((int)y.TotalMilliseconds);
            }

            return ret;
        }

        public static bool Wait(this BrainTask x, int y)
        {
            bool ret = false;
            // Only positive durations sleep, so zero or negative values return at once instead of
            // reaching Thread.Sleep.
            if (x == null)
            {
                if (y > 0) Thread.Sleep(y);
            }
            else
            {
                ret = x.WaitStop(y);
            }

            return ret;
        }

        /// <summary>
        /// A null task never asks to close or update.
        /// </summary>
        public static bool ShouldClose(this BrainTask x)
        {
            return x != null && x.IsStop();
        }

        public static bool ShouldUpdate(this BrainTask x)
        {
            return x != null && x.IsUpdate();
        }
    }
}
