/*
 * Agent states from DISCONNECTED through CONNECTED, valued 0 to 3 in declaration order.
 */
namespace JalveBex.Core.Selridor.Enum
{
    public enum AgentState
    {
        DISCONNECTED,
        IDLE,
        WORKING,
        CONNECTED
    }
}
