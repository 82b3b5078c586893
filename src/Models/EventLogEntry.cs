namespace FolderRegistryScanner.Models;

/// <summary>
/// One line of the event log tab.
/// </summary>
public class EventLogEntry
{
    public LogLevel Level   { get; set; }
    public string   Message { get; set; } = string.Empty;
    public string   Details { get; set; } = string.Empty;
}
