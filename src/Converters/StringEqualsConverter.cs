using System.Globalization;
using System.Windows.Data;

namespace CalendarApp.Converters;

/// <summary>
/// ViewModel の文字列プロパティを RadioButton の IsChecked に接続するための変換器。
/// Value（文字列プロパティ）＝ converter parameter の値なら true を返す。
/// ConvertBack は「その値に戻ったときだけ」parameter を書き戻し、それ以外は
/// <see cref="Binding.DoNothing"/> を返して元値を壊さない。
/// </summary>
public class StringEqualsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Comparison is ordinal and case-sensitive; a null value matches only a null parameter.
        return string.Equals(value as string, parameter as string, StringComparison.Ordinal);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // IsChecked が true になったラジオだけが自分の値を書き戻す。
        if (value is not bool isChecked || !isChecked) return Binding.DoNothing;
        // A null parameter writes nothing back.
        return parameter ?? Binding.DoNothing;
    }
}
