/*
 * Agent connection states; unnumbered, so DISCONNECTED is 0 and the default.
 */
namespace JalveBex.Core.SelridorRestComunication.Enum
{
    public enum AgentState
    {
        DISCONNECTED,
        IDLE,
        WORKING,
        CONNECTED
    }
}
