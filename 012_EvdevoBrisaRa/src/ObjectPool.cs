/*
 * Hands out pooled IDisposable objects wrapped in remoting proxies, so calling Dispose on a
 * borrowed object returns it to the pool instead of disposing it. Borrow and Return share one
 * linked list whose monitor guards all counters and wakes waiting borrowers. When the list is
 * empty, Borrow starts at most one thread-pool worker that keeps creating objects while anyone
 * waits and the limit allows. Subclasses supply creation, validity and ruin checks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace Evdevo.BrisaRa
{
  public abstract class ObjectPool<T> where T : IDisposable
  {
    /// <summary>
    /// Idle objects, appended at the tail on return or creation, so the head holds the longest-idle
    /// one; its monitor is the lock for every field below.
    /// </summary>
    LinkedList<Proxy> availableObjects = new LinkedList<Proxy>();
    long idleTimeoutMillisecondCount;
    long borrowTimeoutMillisecondCount;
    int maxCount;

    /// <summary>
    /// Callers inside Borrow still needing an object; the creator worker stops once this reaches
    /// zero.
    /// </summary>
    int waitingCount;
    int borrowingCount;
    /// <summary>
    /// Set while a creator worker runs, so Borrow never queues a second one.
    /// </summary>
    bool isCreating;

    protected abstract T CreateObject();

    protected abstract bool IsObjectValid(T obj);

    protected abstract bool DoesExceptionRuinObject(T obj, Exception e);

    public ObjectPool(long idleTimeoutMillisecondCount, long borrowTimeoutMillisecondCount, int maxCount)
    {
      this.idleTimeoutMillisecondCount = idleTimeoutMillisecondCount;
      this.borrowTimeoutMillisecondCount = borrowTimeoutMillisecondCount;
      this.maxCount = maxCount;
    }

    /// <summary>
    /// Returns a transparent proxy over T; disposing it puts the object back. Throws
    /// TimeoutException if none arrives within the borrow timeout.
    /// </summary>
    public T Borrow()
    {
      Proxy proxy = null;
      long startMillisecondCount = Toolkit.Instance.GetMillisecondCount();

      lock (availableObjects)
      {
        TypeTrace<ObjectPool<T>>.TraceMessage("Borrowing object: {0} waiting, {1} borrowing, {2} available", waitingCount, borrowingCount, availableObjects.Count);

        try
        {
          waitingCount++;

          while (proxy == null)
          {
            if (availableObjects.Count != 0)
            {
              // Expiry is checked at the head; with idle timeout 60000, an object returned 61000
              // ms before this call started is destroyed and the loop retries.
              if (startMillisecondCount - availableObjects.First.Value.LastMillisecondCount > idleTimeoutMillisecondCount)
              {
                TypeTrace<ObjectPool<T>>.TraceMessage("Found expired object {0} to be destroyed", proxy);
                DestroyObjectAsync(availableObjects.PopFirst());
              }
              else
              {
                // Otherwise the most recently returned object is reused, letting older ones age
                // out at the head.
                proxy = availableObjects.PopLast();

                if (proxy.IsRuined || !IsObjectValid(proxy.InnerObject))
                {
                  TypeTrace<ObjectPool<T>>.TraceMessage("Found ruined or invalid object {0} to be destroyed", proxy);
                  DestroyObjectAsync(proxy);
                  proxy = null;
                }
              }
            }
            else
            {
              // Objects under construction are not counted, so the worker rechecks the limit
              // before each creation.
              if (!isCreating && !IsAtMaxObjectCount())
              {
                isCreating = true;

                ThreadPool.UnsafeQueueUserWorkItem(
                  delegate
                  {
                    while (true)
                    {
                      T obj = default(T);

                      lock (availableObjects)
                      {
                        if (waitingCount == 0 || IsAtMaxObjectCount())
                        {
                          isCreating = false;
                          break;
                        }
                      }

                      try
                      {
                        // A failed creation is only traced; the loop then tries again while
                        // callers still wait.
                        obj = CreateObject();

                        TypeTrace<ObjectPool<T>>.TraceWarning("Created pool object {0}", obj);
                      }
                      catch (Exception e)
                      {
                        TypeTrace<ObjectPool<T>>.TraceWarning("Error creating pool object: {0}", e.Message);
                      }

                      lock (availableObjects)
                      {
                        if (obj != null)
                        {
                          Proxy newProxy = new Proxy
                          {
                            ObjectPool = this,
                            InnerObject = obj,
                            LastMillisecondCount = Toolkit.Instance.GetMillisecondCount(),
                          };

                          availableObjects.AddLast(newProxy);
                          Monitor.Pulse(availableObjects);
                        }
                      }
                    }
                  },
                  null);
              }

              // Waits for the rest of the borrow budget: with 5000 ms allowed and 1200 ms spent,
              // up to 3800 ms. A false result throws, and the finally block still decrements
              // waitingCount.
              if (!availableObjects.WaitSafe(borrowTimeoutMillisecondCount - (Toolkit.Instance.GetMillisecondCount() - startMillisecondCount)))
              {
                TypeTrace<ObjectPool<T>>.TraceWarning("Timed out waiting for object");
                throw new TimeoutException();
              }
            }
          }

          borrowingCount++;
        }
        finally
        {
          waitingCount--;
        }
      }

      TypeTrace<ObjectPool<T>>.TraceMessage("Borrowed object {0} took {1} milliseconds", proxy, Toolkit.Instance.GetMillisecondCount() - startMillisecondCount);

      return (T)proxy.GetTransparentProxy();
    }

    /// <summary>
    /// The using block disposes the proxy, returning the object to the pool even if func throws.
    /// </summary>
    public TResult Borrow<TResult>(Func<T, TResult> func)
    {
      using (T obj = Borrow())
      {
        return func.Invoke(obj);
      }
    }

    public void Borrow(Proc<T> proc)
    {
      using (T obj = Borrow())
      {
        proc.Invoke(obj);
      }
    }

    /// <summary>
    /// With maxCount 10, seven borrowed plus three available reaches the limit, so no new object is
    /// created.
    /// </summary>
    bool IsAtMaxObjectCount()
    {
      return borrowingCount + availableObjects.Count >= maxCount;
    }

    /// <summary>
    /// Reached through the proxy's Dispose handling; the fresh timestamp restarts the idle clock.
    /// </summary>
    void Return(Proxy proxy)
    {
      proxy.LastMillisecondCount = Toolkit.Instance.GetMillisecondCount();

      lock (availableObjects)
      {
        borrowingCount--;

        availableObjects.AddLast(proxy);
        Monitor.Pulse(availableObjects);

        TypeTrace<ObjectPool<T>>.TraceMessage("Returned object {0} ({1} available)", proxy, availableObjects.Count);
      }
    }

    /// <summary>
    /// Disposal runs on a thread-pool thread, so Borrow does not dispose while holding the lock;
    /// failures are only traced.
    /// </summary>
    void DestroyObjectAsync(Proxy proxy)
    {
      ThreadPool.UnsafeQueueUserWorkItem(
        delegate
        {
          try
          {
            proxy.InnerObject.Dispose();

            TypeTrace<ObjectPool<T>>.TraceMessage("Destroyed object {0}", proxy);
          }
          catch (Exception e)
          {
            TypeTrace<ObjectPool<T>>.TraceWarning("Unable to destroy pool object {0}: {1}", proxy, e.Message);
          }
        },
        null);
    }

    /// <summary>
    /// Intercepts every call made through the transparent proxy that Borrow returns.
    /// </summary>
    class Proxy : System.Runtime.Remoting.Proxies.RealProxy
    {
      public ObjectPool<T> ObjectPool;
      public T InnerObject;
      public long LastMillisecondCount;
      public bool IsRuined;

      public Proxy()
        : base(typeof(T))
      {
      }

      public override System.Runtime.Remoting.Messaging.IMessage Invoke(System.Runtime.Remoting.Messaging.IMessage message)
      {
        var methodCall = (System.Runtime.Remoting.Messaging.IMethodCallMessage)message;
        var methodInfo = (MethodInfo)methodCall.MethodBase;

        // Dispose is declared by IDisposable, so calling it returns the object to the pool and
        // leaves the inner object undisposed.
        if (methodInfo.DeclaringType == typeof(IDisposable))
        {
          ObjectPool.Return(this);
          return new System.Runtime.Remoting.Messaging.ReturnMessage(null, null, 0, methodCall.LogicalCallContext, methodCall);
        }

        try
        {
          // Reflection wraps the target's exceptions in TargetInvocationException, which is why
          // InnerException is used below.
          object result = methodInfo.Invoke(InnerObject, methodCall.InArgs);
          return new System.Runtime.Remoting.Messaging.ReturnMessage(result, null, 0, methodCall.LogicalCallContext, methodCall);
        }
        catch (Exception e)
        {
          // A ruined object stays in use until returned; the next Borrow that pops it destroys it.
          IsRuined = ObjectPool.DoesExceptionRuinObject(InnerObject, e.InnerException);
          TypeTrace<ObjectPool<T>>.TraceWarning("Object {0} {1} by (outer) exception when calling [{3}]: {2}", this, IsRuined ? "ruined" : "NOT ruined", e, methodInfo);

          return new System.Runtime.Remoting.Messaging.ReturnMessage(e.InnerException, methodCall);
        }
      }

      public override string ToString()
      {
        // Eight hex digits that tell objects apart in trace output.
        return GetHashCode().ToString("X8");
      }
    }
  }

  /// <summary>
  /// Pools opened WCF client channels for contract T, with a 60-second idle timeout, 5-second
  /// borrow timeout and at most ten channels.
  /// </summary>
  public class ServiceChannelPool<T> : ObjectPool<T> where T : IDisposable
  {
    public static readonly ServiceChannelPool<T> Instance = new ServiceChannelPool<T>();

    ChannelFactory<T> channelFactory;

    /// <summary>
    /// Channels to the configuration's client endpoint of that name; the unnamed one by default.
    /// </summary>
    public ServiceChannelPool(string endpointConfigurationName = "")
      : base(60000, 5000, 10)
    {
      this.channelFactory = new ChannelFactory<T>(endpointConfigurationName);

      this.channelFactory.Endpoint.Behaviors.FixupServiceBehaviors();
      this.channelFactory.Endpoint.Binding.FixupServiceBinding(this.channelFactory.Endpoint.Address.Uri.Scheme);
    }

    protected override T CreateObject()
    {
      T obj = default(T);

      try
      {
        // Opening here makes pooled channels start Opened; on failure the channel is disposed
        // quietly and the exception rethrown for the creator worker to trace.
        obj = this.channelFactory.CreateChannel();
        ((IClientChannel)obj).Open();
        return obj;
      }
      catch
      {
        obj.DisposeQuietly();
        throw;
      }
    }

    protected override bool IsObjectValid(T obj)
    {
      // Channels that closed or faulted while idle fail this and are destroyed by Borrow.
      return ((IClientChannel)obj).State == CommunicationState.Opened;
    }

    protected override bool DoesExceptionRuinObject(T obj, Exception e)
    {
      // A FaultException is a service fault reply, so the channel is kept; any other exception, or
      // a missing inner exception, ruins it.
      return !(e is FaultException);
    }
  }
}
