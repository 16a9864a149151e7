/*
 * Abstracts running an Action so callers don't depend on a concrete dispatcher.
 */
using System;
using System.Collections.Concurrent;
using BrinoZo.PropertyWrapper;

namespace BrinoZo
{
    public interface IDispatcher
    {
        void Invoke(Action action);
    }
}
