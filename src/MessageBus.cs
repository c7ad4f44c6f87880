using System.Diagnostics;

namespace ALBELOR.MQ;

public class MessageBus : IMessageBus
{
	/// <summary>
	/// Shared result for types with no subscribers; callers only read it.
	/// </summary>
	private static readonly Action<object>[] EmptySubscribers = [];

	private readonly Thread Worker;
	private readonly object LockObject = new();
	private readonly Dictionary<Type, List<ISubscription>> Subscriptions = new();

	private Action<object>? WorkerAction;
	private object? WorkerObject;
	private Exception? WorkerException;

	public MessageBus()
	{
		Worker = new Thread(WorkerLoop)
		{
			Name = "MessageBusWorker",
			IsBackground = true,
		};

		// return only once the worker waits on its monitor, so no pulse is lost
		lock (Worker)
		{
			Worker.Start();
			Monitor.Wait(Worker);
		}
	}

	// a handler on the bus thread runs while its outside caller holds LockObject,
	// so it changes the subscriptions without taking that lock again
	private object SubscriptionsLock => Environment.CurrentManagedThreadId == Worker.ManagedThreadId ? new object() : LockObject;

	private List<ISubscription>? SubscriptionsOfType(Type type)
	{
		return Subscriptions.TryGetValue(type, out List<ISubscription>? list) ? list : null;
	}

	public void Unsubscribe(ISubscription subscription)
	{
		lock (SubscriptionsLock)
		{
			// Subscription is a record, so Remove matches by value and drops the first equal
			// entry; the emptied list stays in the dictionary.
			SubscriptionsOfType(subscription.MessageType)?.Remove(subscription);
		}
	}

	private static Action<object> ToObjectAction<T>(Action<T> action) => o => action((T)o);

	public ISubscription Subscribe<T>(Action<T> subscriber)
	{
		Subscription subscription = new(this, typeof(T), ToObjectAction(subscriber));
		Subscribe(subscription);
		return subscription;
	}

	public ISubscription Subscribe(Type messageType, Action<object?> action)
	{
		Subscription subscription = new(this, messageType, action);
		Subscribe(subscription);
		return subscription;
	}

	private void Subscribe(Subscription subscription)
	{
		lock (SubscriptionsLock)
		{
			List<ISubscription>? subscriptions = SubscriptionsOfType(subscription.MessageType);
			if (subscriptions == null)
			{
				subscriptions = [];
				Subscriptions.Add(subscription.MessageType, subscriptions);
			}

			subscriptions.Add(subscription);
		}
	}

	/// <summary>
	/// Copied to an array so handlers may subscribe or unsubscribe while the snapshot is iterated.
	/// </summary>
	private Action<object>[] GetSubscribers(Type type)
	{
		Action<object>[] getSubscribers()
		{
			List<ISubscription>? subscriptions = SubscriptionsOfType(type);
			return subscriptions == null ? EmptySubscribers : subscriptions.Select(s => s.Action).ToArray();
		}

		if (Environment.CurrentManagedThreadId == Worker.ManagedThreadId)
			// take actions on the bus thread without locking to avoid deadlocks
			return getSubscribers();

		// other threads read the subscriptions under the lock
		lock (LockObject)
			return getSubscribers();
	}

	public void Send(object command)
	{
		if (command is IVerifiableCommand verifiableCommand && verifiableCommand.CanBeSent() == false)
			throw new Exception("verifiable command refused to be sent");

		Type type = command.GetType();
		Action<object>[] subscribers = GetSubscribers(type);
		if (subscribers.Length == 0)
			throw new Exception($"no receiver for command {type}");
		if (subscribers.Length > 1)
			throw new Exception($"more than one handler for command {type}");

		ExecuteAction(subscribers[0], command);
	}

	public void Publish(object message)
	{
		if (message is IVerifiableCommand verifiableCommand && verifiableCommand.CanBeSent() == false)
			throw new Exception("verifiable command refused to be sent");

		Type type = message.GetType();
		// A failing subscriber is only traced so the rest still run.
		foreach (Action<object> subscriber in GetSubscribers(type))
		{
			try
			{
				ExecuteAction(subscriber, message);
			}
			catch (Exception ex)
			{
				Trace.WriteLine($"error publishing event to subscriber for {type}: {ex.Message}");
			}
		}
	}

	/// <summary>
	/// Runs action on the worker and blocks until it ends. The worker takes the action monitor only
	/// after Wait below releases it, so its pulse is never missed.
	/// </summary>
	private void ExecuteAction(Action<object> action, object? obj)
	{
		// can be executed in same thread? avoid unnecessary jobs
		if (Environment.CurrentManagedThreadId == Worker.ManagedThreadId)
		{
			// A handler on the worker, such as one sending another command, runs inline; queuing
			// it would block forever.
			action(obj!);
			return;
		}

		// since the bus is a sequential machine we assume only one job at any given time.
		// inside the message bus thread we can induce a deadlock. this locks is for the
		// thread outside the bus forcing a queue behaviour.
		lock (LockObject)
		{
			// set the command and data to execute
			WorkerAction = action;
			WorkerObject = obj;
			// Cleared per job so an earlier call's failure is never rethrown here.
			WorkerException = null;

			// lock the response monitor to wait for while
			// the bus thread executes the action, alert and unlock responde monitor
			lock (action)
			{
				// lock the worker monitor to alert it.
				// unlock if when Wait is called
				lock (Worker)
					// alert Worker thread about new data in shared objects
					Monitor.Pulse(Worker);

				// wait up to five minutes for Response monitor alert
				// meaning that response object is the data expected
				_ = Monitor.Wait(action, TimeSpan.FromMinutes(5));
			}

			// was the action execution an error?
			// if so, rethrow it on outside thread
			Exception? exception = WorkerException;
			// Rethrown on the calling thread, so Send callers see handler failures.
			if (exception != null)
				throw exception;
		}
	}

	/// <summary>
	/// Holds the Worker monitor except inside Wait, so a caller's Pulse only lands while this
	/// thread waits. It loops until the process exits.
	/// </summary>
	private void WorkerLoop()
	{
		lock (Worker)
		{
			// alert the constructor that this thread holds the monitor
			Monitor.Pulse(Worker);
			while (true)
			{
				// wait forever for the outside thread to release the Worker monitor
				Monitor.Wait(Worker);

				// this thread has a valid action ready to be executed?
				// no just a monitor release to exit Monitor.Wait on ExecuteAction above
				Action<object>? action = WorkerAction;
				if (action != null)
				{
					// lock the response monitor to avoid outside thread returning before
					// this thread actually finishes its job and Monitor.Wait with Timeout
					// raises a false and undesired response state
					lock (action)
					{
						try
						{
							action(WorkerObject!);
						}
						catch (Exception ex)
						{
							Trace.WriteLine(ex);
							// Stored for ExecuteAction to rethrow after the pulse.
							WorkerException = ex;
						}

						// response object is filled, alert ExecuteAction to return
						// back to the caller method
						Monitor.Pulse(action);
					}
				}
			}
		}
	}
}
