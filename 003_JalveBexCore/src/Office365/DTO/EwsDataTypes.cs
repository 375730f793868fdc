/*
 * EWS item class names that parallel the Graph OData type names, one member for each kind of
 * message.
 */
namespace JalveBex.Core.Office365.DTO;

public static class EwsDataTypes
{
    public const string Message = "EmailMessage";
    /// <summary>
    /// EventMessage maps to MeetingCancellation here, while its ODataTypes counterpart is
    /// eventMessage.
    /// </summary>
    public const string EventMessage = "MeetingCancellation";
    public const string EventMessageRequest = "MeetingRequest";
    public const string EventMessageResponse = "MeetingResponse";
}
