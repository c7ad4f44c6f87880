using ALBELOR.MQ;

MessageBus bus = new();

// an event goes to every subscriber of its type
bus.Subscribe<OrderPlaced>(e => Console.WriteLine($"mailer: order {e.Id} placed"));
bus.Subscribe<OrderPlaced>(e => Console.WriteLine($"stock: items of order {e.Id} reserved"));
// a command goes to its single handler
bus.Subscribe<ShipOrder>(c => Console.WriteLine($"shipping: order {c.Id} shipped"));

bus.Publish(new OrderPlaced(1));
bus.Send(new ShipOrder(1, true));

try
{
	// Paid is false, so CanBeSent refuses: Send throws and the shipping handler never runs for
	// order 2.
	bus.Send(new ShipOrder(2, false));
}
catch (Exception ex)
{
	Console.WriteLine($"order 2 not shipped: {ex.Message}");
}

public record OrderPlaced(int Id);

// a command that may be sent only once its order is paid
public record ShipOrder(int Id, bool Paid) : IVerifiableCommand
{
	public bool CanBeSent() => Paid;
}
