/*
 * Holds one handler for one message type on its bus; Subscribe returns it and Unsubscribe removes
 * it by record equality.
 */
namespace ALBELOR.MQ;

public record Subscription(IMessageBus Bus, Type MessageType, Action<object?> Action) : ISubscription;
