/*
 * Disposes every non-null item in list order and keeps going after one fails, so one bad item does
 * not stop the rest from being disposed.
 */
using System;
using System.Collections.Generic;

namespace Evdevo.BrisaRa
{
    public class DisposableList<T> : List<T>, IDisposable where T : IDisposable
    {
        public void Dispose()
        {
            Exception exception = null;
            foreach (var item in this)
            {
                if (item != null)
                {
                    try
                    {
                        item.Dispose();
                    }
                    catch (Exception e)
                    {
                        // Only the last caught exception is kept and rethrown once all items have
                        // been tried.
                        exception = e;
                    }
                }
            }

            if (exception != null)
                throw exception;
        }
    }
}
