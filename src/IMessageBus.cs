namespace ALBELOR.MQ;

/// <summary>
/// Send and Publish throw before any subscriber runs when CanBeSent returns false.
/// </summary>
public interface IVerifiableCommand : ICommand
{
	bool CanBeSent();
}

public interface IMessageBus
{
	public ISubscription Subscribe<T>(Action<T> subscriber);

	/// <summary>
	/// publish is a fire and forget operation. there is no guarantee that at least
	/// one subscriber is present to receive it, or that it may even be send.
	/// </summary>
	/// <param name="message"></param>
	public void Publish(object message);

	/// <summary>
	/// Send expects a single subscriber to send the command to. It will throw
	/// an exception if there is no subscriber or more than one.
	/// </summary>
	/// <param name="command"></param>
	public void Send(object command);

	/// <summary>
	/// Messages are matched by their exact runtime type, so base types and interfaces receive
	/// nothing.
	/// </summary>
	public ISubscription Subscribe(Type messageType, Action<object?> action);

	public void Unsubscribe(ISubscription subscription);
}

public interface ISubscription
{
	public IMessageBus Bus { get; }
	public Type MessageType { get; }
	public Action<object?> Action { get; }
}
