/*
 * Agent kinds; CLOUD is the only member and has the value 0.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    public enum AgentType
    {
        CLOUD
    }
}
