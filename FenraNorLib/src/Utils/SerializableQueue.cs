/*
 * A Queue<T> marked [Serializable], with a positional getter and an Add that enqueues; the list
 * constructor enqueues the items in list order.
 */
using System;
using System.Collections.Generic;

namespace FenraNorLib.Utils
{
    [Serializable]
    public class SerializableQueue<T> : Queue<T>
    {
        /// <summary>
        /// Counts from the front of the queue; any index outside 0..Count-1 returns default(T).
        /// </summary>
        public T this[int index]
        {
            get
            {
                int i = 0;
                foreach (var item in this)
                {
                    if (i == index)
                    {
                        return item;
                    }
                    i++;
                }
                return default(T);
            }
        }
        public SerializableQueue()
        {
        }
        public SerializableQueue(List<T> list)
        {
            foreach(var item in list)
            {
                Add(item);
            }
        }
        public void Add(T t)
        {
            Enqueue(t);
        }
    }
}
