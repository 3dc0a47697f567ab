/*
 * Declares a start and stop contract for components with a run lifecycle.
 */
namespace Com.Evdanor.Evdanor_transfer.Utils
{
    public interface IRunnable
    {
        void Start();

        void Stop();
    }
}
