/*
 * Agent kinds; CLOUD is the only member, valued 0.
 */
namespace JalveBex.Core.Selridor.Enum
{
    public enum AgentType
    {
        CLOUD
    }
}
