/*
 * Values of the Graph @odata.type property, used to tell plain messages, meeting-related messages
 * and reference attachments apart.
 */
namespace JalveBex.Core.Office365.DTO;

public static class ODataTypes
{
    /// <summary>
    /// Only Message is the plain mail type; the three eventMessage values share the eventMessage
    /// prefix, so compare full strings, not prefixes.
    /// </summary>
    public const string Message = "#microsoft.graph.message";
    public const string EventMessage = "#microsoft.graph.eventMessage";
    public const string EventMessageRequest = "#microsoft.graph.eventMessageRequest";
    public const string EventMessageResponse = "#microsoft.graph.eventMessageResponse";
    public const string EventReferenceAttachment = "#microsoft.graph.referenceAttachment";
}
