/*
 * Agent kinds; CLOUD is the only member, value 0, and the default.
 */
namespace JalveBex.Core.SelridorRestComunication.Enum
{
    public enum AgentType
    {
        CLOUD
    }
}
