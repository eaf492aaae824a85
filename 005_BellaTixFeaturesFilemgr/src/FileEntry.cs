using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;

namespace BellaTix.Features.Filemgr;

/// <summary>
/// One row of a device folder listing.
/// </summary>
public partial class FileEntry : ObservableObject
{
    /// <summary>
    /// Drawn once and shared by every entry.
    /// </summary>
    private static readonly IImage FolderIcon = DrawIcon(MaterialIconKind.Folder, "#F2B43C");
    private static readonly IImage FileIcon = DrawIcon(MaterialIconKind.FileOutline, "#7A8699");

    /// <summary>
    /// The view model listens for this property's changes to raise SelectedFileEntry again.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public required string Name { get; init; }
    public required string FullPath { get; init; }

    /// <summary>A directory, or a link such as /sdcard, which opens as a folder.</summary>
    public bool IsDirectory { get; init; }

    public string Permissions { get; init; } = string.Empty;
    public string FormattedSize { get; init; } = string.Empty;
    public string LastModified { get; init; } = string.Empty;
    /// <summary>
    /// Chosen from IsDirectory alone, so a link shows a folder icon.
    /// </summary>
    public IImage Icon => IsDirectory ? FolderIcon : FileIcon;

    /// <summary>
    /// Material path data is parsed into a geometry and filled with the given colour.
    /// </summary>
    private static DrawingImage DrawIcon(MaterialIconKind kind, string color) => new(new GeometryDrawing
    {
        Geometry = StreamGeometry.Parse(MaterialIconDataProvider.GetData(kind)),
        Brush = SolidColorBrush.Parse(color)
    });
}

/// <summary>
/// A folder in the quick access list; IsActive marks the one being shown.
/// </summary>
public partial class QuickAccessItem : ObservableObject
{
    [ObservableProperty]
    private bool _isActive;

    public required string Name { get; init; }
    public required string Path { get; init; }
    public MaterialIconKind Icon { get; init; } = MaterialIconKind.Folder;
}

public sealed class BoolToFontWeightConverter : Avalonia.Data.Converters.IValueConverter
{
    public static BoolToFontWeightConverter Instance { get; } = new();

    /// <summary>
    /// Only a boxed true gives Bold. Null or any other value gives Normal.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is true ? FontWeight.Bold : FontWeight.Normal;

    /// <summary>
    /// One-way only: a binding that writes back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
