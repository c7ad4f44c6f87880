/*
 * These tests drive a MessageBus only through OffBus, so every call happens on a pool thread and a
 * deadlock becomes a failed assertion rather than a hung run. Together they check how delivery
 * works: Publish fans out to subscribers of the exact type on a thread named MessageBusWorker, and
 * Send needs exactly one handler. They also check verifiable-command refusal, unsubscribing,
 * serialized handlers, and that Publish has finished delivering by the time it returns.
 */
using Xunit;

namespace ALBELOR.MQ.Tests;

public class MessageBusTests
{
	private record Ping(int Value) : ICommand;

	private record Guarded(bool Allowed) : IVerifiableCommand
	{
		public bool CanBeSent() => Allowed;
	}

	// calls the bus from a pool thread, never the bus's own, and fails instead of hanging
	private static void OffBus(Action action, int seconds = 3) =>
		Assert.True(Task.Run(action).Wait(TimeSpan.FromSeconds(seconds)), "the bus did not return in time");

	[Fact]
	public void PublishReachesEveryExactTypeSubscriberInOrderOnTheWorker()
	{
		MessageBus bus = new();
		List<string> received = [];
		bus.Subscribe<string>(s => received.Add($"first {s} {Thread.CurrentThread.Name}"));
		// Registered for object, so it never sees the string "hi"; the expected list shows
		// matching is by exact type, not assignability.
		bus.Subscribe<object>(o => received.Add("object"));
		bus.Subscribe<string>(s => received.Add($"second {s}"));

		OffBus(() => bus.Publish("hi"));

		Assert.Equal(["first hi MessageBusWorker", "second hi"], received);
	}

	[Fact]
	public void ThrowingSubscriberDoesNotStopTheOthersAndUnheardMessagesAreDropped()
	{
		MessageBus bus = new();
		List<int> received = [];
		// Subscribed first and throws, yet the later subscriber still receives 7.
		bus.Subscribe<int>(_ => throw new InvalidOperationException("boom"));
		bus.Subscribe<int>(received.Add);

		OffBus(() =>
		{
			bus.Publish(7);
			// With no string subscriber this Publish returns quietly, and the lambda finishes
			// without throwing.
			bus.Publish("nobody listens");
		});

		Assert.Equal([7], received);
	}

	[Fact]
	public void SubscribeByTypeGetsMessagesAsObjects()
	{
		MessageBus bus = new();
		object? received = null;
		bus.Subscribe(typeof(Ping), o => received = o);

		OffBus(() => bus.Publish(new Ping(3)));

		Assert.Equal(new Ping(3), received);
	}

	[Fact]
	public void SendRunsTheSingleHandler()
	{
		MessageBus bus = new();
		int handled = 0;
		bus.Subscribe<Ping>(p => handled = p.Value);

		OffBus(() => bus.Send(new Ping(5)));

		Assert.Equal(5, handled);
	}

	[Fact]
	public void SendFailsWithoutReceiverWithTwoHandlersAndWithTheHandlersException()
	{
		MessageBus bus = new();
		int runs = 0;

		OffBus(() =>
		{
			// The first message text is checked with no subscriber at all; the second check comes
			// once two handlers exist.
			Assert.Equal($"no receiver for command {typeof(Ping)}", Assert.Throws<Exception>(() => bus.Send(new Ping(1))).Message);
			bus.Subscribe<Ping>(_ => runs++);
			bus.Subscribe<Ping>(_ => runs++);
			// Both handlers are registered, but runs stays 0, so a Send that finds two handlers
			// runs neither of them.
			Assert.Equal($"more than one handler for command {typeof(Ping)}", Assert.Throws<Exception>(() => bus.Send(new Ping(1))).Message);
			bus.Subscribe<int>(_ => throw new InvalidOperationException("handler failed"));
			// The handler's own exception reaches the caller of Send with its original type and
			// message.
			Assert.Equal("handler failed", Assert.Throws<InvalidOperationException>(() => bus.Send(2)).Message);
		});

		Assert.Equal(0, runs);
	}

	[Fact]
	public void VerifiableCommandIsDeliveredOnlyWhenItCanBeSent()
	{
		MessageBus bus = new();
		List<bool> handled = [];
		bus.Subscribe<Guarded>(c => handled.Add(c.Allowed));

		OffBus(() =>
		{
			Assert.Equal("verifiable command refused to be sent", Assert.Throws<Exception>(() => bus.Send(new Guarded(false))).Message);
			// Publish applies the same CanBeSent check as Send.
			Assert.Equal("verifiable command refused to be sent", Assert.Throws<Exception>(() => bus.Publish(new Guarded(false))).Message);
			bus.Send(new Guarded(true));
		});

		Assert.Equal([true], handled);
	}

	[Fact]
	public void UnsubscribeStopsOnlyThatSubscription()
	{
		MessageBus bus = new();
		List<string> received = [];
		ISubscription first = bus.Subscribe<string>(_ => received.Add("first"));
		bus.Subscribe<string>(_ => received.Add("second"));
		Assert.Same(bus, first.Bus);
		Assert.Equal(typeof(string), first.MessageType);

		// a handler may change the subscriptions while an outside thread waits for it
		ISubscription once = null!;
		// On Publish(1) this handler removes itself and adds a new one, yet only "later 2" is
		// expected. The new subscriber is not reached for the message already in delivery.
		once = bus.Subscribe<int>(_ =>
		{
			bus.Unsubscribe(once);
			bus.Subscribe<int>(i => received.Add($"later {i}"));
		});

		OffBus(() =>
		{
			bus.Unsubscribe(first);
			bus.Publish("x");
			bus.Publish(1);
			bus.Publish(2);
		});

		Assert.Equal(["second", "later 2"], received);
	}

	[Fact]
	public void HandlersRunOneAtATimeAndMayPublishInside()
	{
		MessageBus bus = new();
		int running = 0, overlaps = 0, inner = 0;
		bus.Subscribe<int>(_ =>
		{
			// Any handler entered while another is still running counts as an overlap.
			if (Interlocked.Increment(ref running) > 1)
				overlaps++;
			Thread.Sleep(1);
			// A nested Publish from inside a handler must complete, and it runs once for each of
			// the 50 outer messages.
			bus.Publish(new Ping(1));
			Interlocked.Decrement(ref running);
		});
		bus.Subscribe<Ping>(_ => inner++);

		OffBus(() => Parallel.For(0, 50, i => bus.Publish(i)));

		Assert.Equal(0, overlaps);
		Assert.Equal(50, inner);
	}

	[Fact]
	public void NewBusDeliversAMessagePublishedAtOnce()
	{
		// a lost message holds its Publish for five minutes: the bound covers all 500 buses
		OffBus(() => Parallel.For(0, 500, i =>
		{
			MessageBus bus = new();
			bool received = false;
			bus.Subscribe<string>(_ => received = true);
			bus.Publish("x");
			// This is checked right after Publish returns, so Publish must wait for delivery even
			// on a freshly built bus.
			Assert.True(received, $"bus {i} lost its first message");
		}), 10);
	}
}
