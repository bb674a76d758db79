/*
 * Formats DateTime values as text for read-only display. A never-set date shows as "(none)" and
 * any other date uses the current culture's default format.
 */
using System;
using System.ComponentModel;
using System.Globalization;

internal sealed class DateTimeDisplayConverter : DateTimeConverter
{
    public DateTimeDisplayConverter()
    {

    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
        var dateTime = (DateTime)value;

        // Invariant-culture text of DateTime.MinValue contains "01/01/0001 00:00:00", so only a
        // default, never-assigned date takes the "(none)" branch.
        if (!dateTime.ToString(CultureInfo.InvariantCulture).Contains("01/01/0001 00:00:00"))
        {
            return ((DateTime)value).ToString();
        }

        return "(none)";
    }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
        return (string)value == "(none)" ? DateTime.Parse("10/28/1978 9:15 AM") : DateTime.Parse(value.ToString());
    }
}
