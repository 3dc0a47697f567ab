/*
 * Contract for components that can refresh their state on demand.
 */
namespace Com.Evdanor.Evdanor_transfer.Interface.Monitoring
{
    public interface IUpdatable
    {
        void Update();
    }
}
