/*
 * Converts between an enum value and its position in the enum's value list, and back from an int
 * position to the enum value. Unknown input maps to position 0 in one direction and to the target
 * type's default in the other.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Plugin.Platform.Communication.Wpf.Converters;

public class EnumToIndexConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not Enum enumValue) return 0;
        
        // 获取枚举类型
        var enumType = enumValue.GetType();

        // 尝试找到匹配的索引
        var values = enumType.GetEnumValues();
        // Linear search over GetEnumValues, which orders members by underlying value rather than
        // by declaration; for enum { A = 5, B = 1 }, A converts to 1.
        for (int i = 0; i < values.Length; i++)
        {
            if (values.GetValue(i)!.Equals(enumValue))
            {
                return i;
            }
        }

        return 0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-int value or a non-enum target yields a default instance; for an enum that is the
        // zero value, even when zero is not a declared member.
        if (value is not int idx || !targetType.IsEnum) return Activator.CreateInstance(targetType) ?? 0;

        var values = Enum.GetValues(targetType);
        if (idx >= 0 && idx < values.Length)
        {
            return values.GetValue(idx) ?? 0;
        }

        return Activator.CreateInstance(targetType) ?? 0;
    }
}
