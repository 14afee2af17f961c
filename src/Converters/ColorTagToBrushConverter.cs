/*
 * Converts a colour string into a SolidColorBrush for WPF bindings through ColorConverter, and
 * falls back to one shared static brush when that fails. ConvertBack is unsupported, so bindings
 * must be one-way.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using CalendarApp.Services;

namespace CalendarApp.Converters;

/// <summary>
/// 色タグ文字列（"#RRGGBB"）を <see cref="SolidColorBrush"/> に変換する。
/// 不正・未設定値は既定色（青）にフォールバックし、例外を投げない。
/// </summary>
public class ColorTagToBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush DefaultBrush =
        new((Color)ColorConverter.ConvertFromString(CategoryService.DefaultColorHex));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null values, non-strings and blank strings skip parsing, and any exception from parsing
        // is swallowed.
        if (value is string colorText && !string.IsNullOrWhiteSpace(colorText))
        {
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(colorText);
                return new SolidColorBrush(color);
            }
            catch
            {
                // フォールバック（下で既定色を返す）
            }
        }

        // Every fallback returns this one shared instance rather than a new brush.
        return DefaultBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
