/*
 * States the agent reports in its status: online, or shutting down.
 */
namespace Velmenia.WindowsAgent;

public enum AgentState
{
    Online,
    ShuttingDown
}
