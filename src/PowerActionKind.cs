/*
 * The two power actions the agent can carry out: a shutdown or a restart.
 */
namespace Velmenia.WindowsAgent;

public enum PowerActionKind
{
    Shutdown,
    Restart
}
