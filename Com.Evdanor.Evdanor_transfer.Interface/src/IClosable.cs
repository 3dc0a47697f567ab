/*
 * Contract for views that must release resources when they are discarded.
 */
namespace Com.Evdanor.Evdanor_transfer.Interface
{
    public interface IClosable
    {
        void Close();
    }
}
