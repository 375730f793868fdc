/*
 * Agent connection and activity states, numbered 0 to 3 in declaration order.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    public enum AgentState
    {
        DISCONNECTED,
        IDLE,
        WORKING,
        CONNECTED
    }
}
