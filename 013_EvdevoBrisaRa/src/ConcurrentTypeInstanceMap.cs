/*
 * Thread-safe cache holding one lazily created instance per Type, built with
 * Activator.CreateInstance on first request and reused after that; the dictionary is only touched
 * while the reader-writer lock is held.
 */
using System;
using System.Collections.Generic;
using System.Threading;
namespace Evdevo.BrisaRa
{
	public class ConcurrentTypeInstanceMap<T>
	{
		private ReaderWriterLockSlim readWriteLock;
		private Dictionary<Type, T> map;
		public ConcurrentTypeInstanceMap()
		{
			this.map = new Dictionary<Type, T>();
			this.readWriteLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
		}
		public T GetInstance(Type type)
		{
			this.readWriteLock.EnterUpgradeableReadLock();
			T t;
			T t2;
			try
			{
				if (!this.map.TryGetValue(type, out t))
				{
					this.readWriteLock.EnterWriteLock();
					try
					{
						// Checked again under the write lock in case another thread added the
						// entry first; creation needs a public parameterless constructor and a
						// type castable to T.
						if (!this.map.TryGetValue(type, out t))
						{
							t = (T)((object)Activator.CreateInstance(type));
							this.map[type] = t;
						}
					}
					finally
					{
						this.readWriteLock.ExitWriteLock();
					}
				}
				t2 = t;
			}
			finally
			{
				this.readWriteLock.ExitUpgradeableReadLock();
			}
			return t2;
		}
	}
}
