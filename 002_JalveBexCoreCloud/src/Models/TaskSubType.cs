using System.Runtime.Serialization;
namespace JalveBex.Core.Cloud.Models
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Kiota", "1.0.0")]
    public enum TaskSubType
    {
        [EnumMember(Value = "RESTORE")]
        RESTORE,
        [EnumMember(Value = "BACKUP")]
        BACKUP,
    }
}
