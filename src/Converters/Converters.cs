using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using FolderRegistryScanner.Models;

namespace FolderRegistryScanner.Converters;

/// <summary>
/// Maps a change kind to the badge text colour; values that are not a ChangeType get gray rather
/// than an exception.
/// </summary>
public class ChangeTypeToBadgeColorConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) => v is ChangeType ct
        ? ct switch
        {
            ChangeType.Added    => new SolidColorBrush(Color.FromRgb(30,  138,  76)),
            ChangeType.Deleted  => new SolidColorBrush(Color.FromRgb(192,  57,  43)),
            ChangeType.Modified => new SolidColorBrush(Color.FromRgb(211,  84,   0)),
            _ => Brushes.Gray,
        }
        : Brushes.Gray;
    /// <summary>
    /// These converters only feed one-way bindings, so converting back is not supported.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Pale backgrounds that pair with the badge text colours above, so each badge keeps its hue on a
/// light fill.
/// </summary>
public class ChangeTypeToBadgeBgConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) => v is ChangeType ct
        ? ct switch
        {
            ChangeType.Added    => new SolidColorBrush(Color.FromRgb(212, 237, 218)),
            ChangeType.Deleted  => new SolidColorBrush(Color.FromRgb(248, 215, 218)),
            ChangeType.Modified => new SolidColorBrush(Color.FromRgb(255, 228, 196)),
            _ => new SolidColorBrush(Colors.LightGray),
        }
        : new SolidColorBrush(Colors.LightGray);
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Row background for a log entry; Info and anything that is not a LogLevel stay white.
/// </summary>
public class LogLevelToColorConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) => v is LogLevel l
        ? l switch
        {
            LogLevel.Error   => new SolidColorBrush(Color.FromRgb(252, 232, 230)),
            LogLevel.Warning => new SolidColorBrush(Color.FromRgb(255, 243, 224)),
            LogLevel.Success => new SolidColorBrush(Color.FromRgb(230, 244, 234)),
            _ => Brushes.White,
        }
        : Brushes.White;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
/// <summary>
/// Info gets a slate badge, but a value that is not a LogLevel falls back to dim gray.
/// </summary>
public class LogLevelToBadgeColorConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) => v is LogLevel l
        ? l switch
        {
            LogLevel.Error   => new SolidColorBrush(Color.FromRgb(192,  57,  43)),
            LogLevel.Warning => new SolidColorBrush(Color.FromRgb(211,  84,   0)),
            LogLevel.Success => new SolidColorBrush(Color.FromRgb(30,  138,  76)),
            _ => new SolidColorBrush(Color.FromRgb(52, 73, 94)),
        }
        : Brushes.DimGray;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Both null and empty strings collapse the element, so it takes no layout space.
/// </summary>
public class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) =>
        v is string s && !string.IsNullOrEmpty(s) ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// A value that is not an ItemType yields an empty string, so no icon is shown.
/// </summary>
public class ItemTypeToIconConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) => v is ItemType it
        ? it switch { ItemType.Folder=>"📁", ItemType.File=>"📄", ItemType.Registry=>"🔑", _=>"❓" }
        : string.Empty;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
