/*
 * Turns a nesting depth into a Thickness with only a left margin, used for indenting rows.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CalendarApp.Converters;

/// <summary>
/// タグの階層の深さ（int）を左余白に変換する（タグ管理の字下げ）。
/// </summary>
public class DepthToMarginConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var depth = value is int n ? n : 0;
        // Non-int values count as 0, and each level adds 18, so depth 2 gives a left margin of 36.
        return new Thickness(depth * 18, 0, 0, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
