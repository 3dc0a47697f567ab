/*
 * Declares a generic tree node that holds one value and links to its parent and child list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Com.Evdanor.Evdanor_transfer.Utils.Task
{
    public interface ITreeNode<T>
    {
        T GetValue();

        void SetValue(T val);

        ITreeNode<T> AddChild();

        List<ITreeNode<T>> GetChilds();

        ITreeNode<T> GetParent();


    }
}
