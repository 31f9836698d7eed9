/*
 * Keeps a queue of reusable T instances pre-filled with initialSize objects. GetObject dequeues
 * one or creates a fresh T when the queue is empty, and ReturnObject enqueues, so the pool can
 * grow.
 */
using System.Collections.Generic;

namespace sicknano
{
    /// <summary>
    /// 给一个对象池使用
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ObjectPool<T> where T : new()
    {
        private Queue<T> _pool;

        public ObjectPool(int initialSize)
        {
            _pool = new Queue<T>(initialSize);

            for (int i = 0; i < initialSize; i++)
            {
                _pool.Enqueue(new T());
            }
        }

        public T GetObject()
        {
            if (_pool.Count == 0)
            {
                return new T();
            }
            return _pool.Dequeue();
        }

        public void ReturnObject(T obj)
        {
            _pool.Enqueue(obj);
        }
    }
}
