namespace JalveBex.Core.Infrastructure.Reports;

/// <summary>
/// Represents a summary of a task that has been performed.
/// </summary>
public interface ISummary { }
