/*
 * A disposable node that raises ValueChanged and hands out its value asynchronously through
 * GetOrComputeValueAsync.
 */
using System;
using System.Threading.Tasks;
using BrinoZo.PropertyWrapper;

namespace BrinoZo
{
    public interface IComputationNode<T> : IValueChangedTrigger,
                                           IDisposable
    {
        Task<T> GetOrComputeValueAsync();
    }
}
