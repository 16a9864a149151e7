/*
 * Hands out reusable objects: GetObject takes any pooled instance or builds one with the factory,
 * and PutObject stores instances for later reuse, with ConcurrentBag letting threads share the
 * pool.
 */
using System;
using System.Collections.Concurrent;
// ReSharper disable CheckNamespace

namespace BrinoZo
{
  public class ObjectPool<T>
  {
    readonly ConcurrentBag<T> _objects;
    readonly Func<T> _objectGenerator;

    public ObjectPool(Func<T> objectGenerator)
    {
      if (objectGenerator == null) throw new ArgumentNullException("objectGenerator");
      _objects = new ConcurrentBag<T>();
      _objectGenerator = objectGenerator;
    }

    public T GetObject()
    {
      T item;
      // An empty bag makes TryTake fail, so a fresh object comes from the factory.
      if (_objects.TryTake(out item)) return item;
      return _objectGenerator();
    }

    public void PutObject(T item)
    {
      _objects.Add(item);
    }
  }
}
