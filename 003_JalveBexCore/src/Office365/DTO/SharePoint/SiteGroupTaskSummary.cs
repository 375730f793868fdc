/*
 * Summary of one action on a site group, holding object counts by outcome and a partial flag. Type
 * is preset to "TaskSummary", and the processing time is kept both as a string and as whole
 * seconds.
 */
namespace JalveBex.Core.Office365.DTO.SharePoint;

public class SiteGroupTaskSummary
{
    public string Type { get; set; } = "TaskSummary";

    public string Action { get; set; }

    public string SiteUrl { get; set; }

    public string GroupName { get; set; }

    public int TotalObjects { get; set; }

    public int TotalSuccessfulObjects { get; set; }

    public int TotalFailedObjects { get; set; }

    public int TotalSkippedObjects { get; set; }

    public string TotalProcessingTime { get; set; }

    public long DurationInSeconds { get; set; }

    public bool Partial { get; set; }
}
