using System.Runtime.Serialization;
namespace JalveBex.Core.Cloud.Models
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Kiota", "1.0.0")]
    public enum TaskStage
    {
        [EnumMember(Value = "ONEDRIVE_COLLECTING")]
        ONEDRIVE_COLLECTING,
        [EnumMember(Value = "ONEDRIVE_PROCESSING")]
        ONEDRIVE_PROCESSING,
    }
}
