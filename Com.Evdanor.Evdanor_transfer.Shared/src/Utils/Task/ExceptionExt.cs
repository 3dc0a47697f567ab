/*
 * Wraps any exception as the inner exception of a BrainTaskException named after the task.
 */
using System;
namespace Com.Evdanor.Evdanor_transfer.Utils.Task
{
    public static class ExceptionExt
    {
        public static BrainTaskException AsBrainTaskException(this Exception self, BrainTask task)
        {
            return new BrainTaskException(task, self);
        }
    }
}
