namespace FolderRegistryScanner;

/// <summary>
/// The explicit values keep a stored number meaning the same theme.
/// </summary>
public enum AppTheme
{
    Light = 0,
    Dark = 1
}
