using System;
using System.Collections.Generic;
using System.Collections;

namespace MelbeMex.Transport.CE.Core
{
	/// <summary>
	/// Creates a thread-safe queue
	/// </summary>
	public class SynchronizedQueue: Queue
	{
		private object _syncObj;
		private Queue _queue;

		public SynchronizedQueue(Queue q)
		{
			_syncObj = q.SyncRoot;
			_queue = q;
		}

		#region public methods and properties

        /// <summary>
        /// Overloaded method for enqueue
        /// </summary>
        /// <param name="v">Value to Enqueue</param>
        public override void Enqueue(object v)
		{
			lock(_syncObj)
			{
				_queue.Enqueue(v);
			}
		}

		#endregion

		#region System.Collections.Queue Methods

        public override void Clear()
		{
			lock(_syncObj)
			{
				_queue.Clear();
			}
		}

        public override int Count
		{
			get
			{
				lock(_syncObj)
				{
					return _queue.Count;
				}
			}			
		}

        public override object Clone()
		{
			lock(_syncObj)
			{
				return _queue.Clone();
			}
		}

        /// <summary>
        /// Determines whether an element is in the queue.
        /// </summary>
        /// <param name="obj">The Object to locate in the queue</param>
        /// <returns>
        /// true if name is found in the queue; otherwise, false.
        /// </returns>
        public override bool Contains(object obj)
		{
			lock(_syncObj)
			{
				return _queue.Contains(obj);
			}
		}

        public override void CopyTo(Array array, int index)
		{
			lock(_syncObj)
			{
				_queue.CopyTo(array, index);
			}
		}

        public override object Dequeue()
		{
			lock(_syncObj)
			{
				// Throws InvalidOperationException when the queue is empty. To dequeue without
				// that risk, callers must lock SyncRoot themselves around the Count check and the
				// Dequeue; SyncRoot is the wrapped queue's lock.
				return _queue.Dequeue();
			}
		}

        public override IEnumerator GetEnumerator()
		{
			// The lock covers only getting the enumerator. The iteration itself runs after the
			// lock is released.
			lock(_syncObj)
			{
				return _queue.GetEnumerator();
			}
		}

        public override object Peek()
		{
			lock(_syncObj)
			{
				return _queue.Peek();
			}
		}

        public override object[] ToArray()
		{
			lock(_syncObj)
			{
				return _queue.ToArray();
			}
		}

        public override void TrimToSize()
		{
			lock(_syncObj)
			{
				_queue.TrimToSize();
			}
		}

        public override object SyncRoot
		{
			get
			{
				return _syncObj;
			}
		}

        /// <summary>
        /// Always true, because every member above takes the lock.
        /// </summary>
        public override bool IsSynchronized
		{
			get
			{
				return true;
			}
		}

		#endregion
        
	}
}
