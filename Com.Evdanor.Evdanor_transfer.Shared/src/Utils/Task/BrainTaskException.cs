/*
 * Exception whose message starts with the task name, " :" and a line break, keeping any inner
 * exception; a null task gives an empty name, so the message starts with " :".
 */
using System;
namespace Com.Evdanor.Evdanor_transfer.Utils.Task
{
    [Serializable]
    public class BrainTaskException : Exception
    {
        public BrainTaskException(BrainTask self, string message)
            : base(self.GetTaskName() + " :\r\n" + message)
        {
        }

        public BrainTaskException(BrainTask self, Exception inner)
            : base(self.GetTaskName() + " :\r\n", inner)
        {
        }

        public BrainTaskException(BrainTask self, string message, Exception inner)
            : base(self.GetTaskName() + " :\r\n" + message, inner)
        {
        }
    }
}
