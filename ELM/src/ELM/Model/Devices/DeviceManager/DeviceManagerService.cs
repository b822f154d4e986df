/*
 * Ties together the device registry, the assignment table, the project-controller table and a
 * transaction queue that sends configuration changes through a driver. EnqueueConfig checks the
 * optional entitlement callback, starts the queue on first use and queues a
 * StormConfigTransaction. Stop cancels queued work, and Dispose tears down the queue and the
 * driver. m_lock guards the started and disposed flags.
 */
using System;
using ELM.Model.Transactions;

namespace ELM.Model.Devices.DeviceManager
{
 public sealed class DeviceManagerService : IDisposable
 {
  private readonly DeviceRegistry m_registry;
  private readonly TransactionQueue m_queue;
  private readonly IDeviceConfigDriver m_driver;
  private bool m_started;
  private bool m_disposed;
  private readonly DeviceAssignmentTable m_assignments = new DeviceAssignmentTable();
  private readonly object m_lock = new object();
  public ProjectControllerTable ProjectControllers { get; } = new ProjectControllerTable();
  public DeviceManagerService(DeviceRegistry registry, IDeviceConfigDriver driver = null, TransactionQueueOptions queueOptions = null)
  {
   m_registry = registry ?? throw new ArgumentNullException("registry");
   // Without a supplied driver, a StormHttpDriver is created.
   m_driver = driver ?? new StormHttpDriver(null);
   m_queue = new TransactionQueue(queueOptions ?? StormConfigQueueOptions.Create());
  }
  public DeviceRegistry Registry
  {
   get
   {
    return m_registry;
   }
  }
  public DeviceAssignmentTable Assignments
  {
   get
   {
    return m_assignments;
   }
  }
  public TransactionQueue ConfigQueue
  {
   get
   {
    return m_queue;
   }
  }
  public IDeviceConfigDriver Driver
  {
   get
   {
    return m_driver;
   }
  }
  public Func<bool> IsEntitled
  {
   get;
   set;
  }
  public Func<int> MaxManagedNodes
  {
   get;
   set;
  }
  /// <summary>
  /// Returns -1 when no MaxManagedNodes callback is set; otherwise it returns the callback's value.
  /// </summary>
  public int NodeCapValue()
  {
   var cap = MaxManagedNodes;
   return cap == null ? -1 : cap();
  }
  /// <summary>
  /// Returns null without queuing when an entitlement callback is set and returns false. With no
  /// callback, every request is allowed.
  /// </summary>
  public TransactionRecord EnqueueConfig(string gatewayKey, string host, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> fields, bool rebootAfter = false)
  {
   var gate = IsEntitled;
   if (gate != null)
   {
    if (!gate())
    {
     return null;
    }
   }
   EnsureStarted();
   return m_queue.Enqueue(new StormConfigTransaction(m_driver, gatewayKey, host, fields, rebootAfter));
  }
  /// <summary>
  /// Starts the queue once; after Dispose it no longer starts it.
  /// </summary>
  private void EnsureStarted()
  {
   lock (m_lock)
   {
    if (m_started || m_disposed)
    {
     return;
    }

    m_queue.Start();
    m_started = true;
   }
  }
  /// <summary>
  /// Cancels queued work but leaves m_started set, so a later EnqueueConfig does not start the
  /// queue again.
  /// </summary>
  public void Stop()
  {
   lock (m_lock)
   {
    if (m_started && !m_disposed)
    {
     m_queue.CancelAll();
    }
   }
  }
  /// <summary>
  /// The flag is set under the lock so that only the first call goes on; the actual disposing
  /// happens outside the lock. A driver that implements IDisposable is disposed here, including one
  /// the caller passed in.
  /// </summary>
  public void Dispose()
  {
   lock (m_lock)
   {
    if (m_disposed)
    {
     return;
    }

    m_disposed = true;
   }
   m_queue.Dispose();
   if (m_driver is IDisposable d)
   {
    d.Dispose();
   }
  }
 }
}
