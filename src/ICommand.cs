namespace ALBELOR.MQ;

// marks a command: a message that Send hands to its single handler
public interface ICommand
{
}
