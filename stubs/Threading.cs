// Stand-in for the outside platform: the shell lock, the reentrancy guard and the pool that runs
// jobs on several cores.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.Environment.RunsProducts;

namespace JetBrains.Application.Threading
{
  public interface IShellLocks
  {
    IDisposable UsingWriteLock();
    IDisposable UsingReadLock();
  }

  /// <summary>
  /// One reader-writer lock for the whole shell; a thread may take it again while it holds it.
  /// </summary>
  [ShellComponent]
  public class ShellLocks : IShellLocks
  {
    private readonly ReaderWriterLockSlim myLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    public IDisposable UsingWriteLock()
    {
      myLock.EnterWriteLock();
      return new Cookie(myLock.ExitWriteLock);
    }

    public IDisposable UsingReadLock()
    {
      myLock.EnterReadLock();
      return new Cookie(myLock.ExitReadLock);
    }

    private sealed class Cookie : IDisposable
    {
      private Action myRelease;

      public Cookie(Action release)
      {
        myRelease = release;
      }

      public void Dispose()
      {
        Interlocked.Exchange(ref myRelease, null)?.Invoke();
      }
    }
  }

  /// <summary>
  /// Runs jobs on the thread pool, each under the shell's read lock, at most one a core at a time.
  /// </summary>
  public class MultiCoreFibersPool : IDisposable
  {
    private readonly IShellLocks myLocks;
    private readonly int myDegree;

    public MultiCoreFibersPool(string name, IShellLocks locks, ProductConfigurations configurations, bool takeReadLock, bool propagateExceptions)
    {
      Name = name;
      myLocks = locks;
      myDegree = configurations.ProcessorCount;
      TakeReadLock = takeReadLock;
      PropagateExceptions = propagateExceptions;
    }

    public string Name { get; }
    public bool TakeReadLock { get; }
    public bool PropagateExceptions { get; }

    public Fibers Create()
    {
      return new Fibers(this);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Disposing waits for every enqueued job; a job's exception is thrown then when the pool
    /// propagates exceptions.
    /// </summary>
    public class Fibers : IDisposable
    {
      private readonly MultiCoreFibersPool myPool;
      private readonly SemaphoreSlim mySlots;
      private readonly List<Task> myTasks = new List<Task>();

      internal Fibers(MultiCoreFibersPool pool)
      {
        myPool = pool;
        mySlots = new SemaphoreSlim(pool.myDegree);
      }

      public void EnqueueJob(Action job)
      {
        myTasks.Add(Task.Run(() =>
        {
          mySlots.Wait();
          try
          {
            using (myPool.TakeReadLock ? myPool.myLocks.UsingReadLock() : null)
              job();
          }
          finally
          {
            mySlots.Release();
          }
        }));
      }

      public void Dispose()
      {
        try
        {
          Task.WaitAll(myTasks.ToArray());
        }
        catch (AggregateException e) when (myPool.PropagateExceptions)
        {
          System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerExceptions[0]).Throw();
        }
        catch (AggregateException)
        {
        }
      }
    }
  }
}

namespace JetBrains.Application.Environment.RunsProducts
{
  /// <summary>
  /// How the running product is configured: here, how many cores its pools use.
  /// </summary>
  [ShellComponent]
  public class ProductConfigurations
  {
    public int ProcessorCount { get; } = System.Environment.ProcessorCount;
  }
}

namespace JetBrains.Threading
{
  /// <summary>
  /// Runs actions so that one named action does not start again inside itself.
  /// </summary>
  public class ReentrancyGuard
  {
    [ThreadStatic] private static ReentrancyGuard ourCurrent;
    private readonly HashSet<string> myRunning = new HashSet<string>();

    public static ReentrancyGuard Current => ourCurrent ??= new ReentrancyGuard();

    public void Execute(string name, Action action)
    {
      if (!myRunning.Add(name))
        throw new InvalidOperationException($"Reentrant execution of '{name}'");
      try
      {
        action();
      }
      finally
      {
        myRunning.Remove(name);
      }
    }
  }
}
