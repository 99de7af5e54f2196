/*
 * Event through which a component publishes console text as plain strings.
 */
namespace BRIMEVEL.IDRF
{
    public interface IConsole
    {
        event SendToConsoleTree GetConsoleMessage;
    }

    public delegate void SendToConsoleTree(string text);
}
