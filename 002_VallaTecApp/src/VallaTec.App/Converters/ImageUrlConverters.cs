using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using VallaTec.Export;

namespace VallaTec.App.Converters;

/// <summary>A small thumbnail of a result cell that holds an image URL; null for any other cell.</summary>
public sealed class ImageUrlToThumbnailConverter : IValueConverter
{
    public static readonly ImageUrlToThumbnailConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (ImageUrlCell.FirstImageUrl(value) is not { } url)
            return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(url);
            bitmap.DecodePixelWidth = 80;
            bitmap.EndInit();
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>Visible only for a result cell that holds an image URL.</summary>
public sealed class ImageUrlToVisibilityConverter : IValueConverter
{
    public static readonly ImageUrlToVisibilityConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        ImageUrlCell.FirstImageUrl(value) is null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

internal static class ImageUrlCell
{
    /// <summary>A cell may hold several values joined by a newline; the first image URL among them.</summary>
    public static string? FirstImageUrl(object? value) =>
        (value as string)?.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(ImageAssetExporter.IsLikelyImageHttpUrl);
}
