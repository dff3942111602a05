// Stand-in for System.DateOnly, which net48 lacks and no served package provides: only what
// LauncherNews.ReadItems and LauncherForm.ShowNews call, and the ordering the news is sorted by.
using System.Globalization;
namespace System;

internal readonly record struct DateOnly(DateTime Day) : IComparable<DateOnly>
{
    public static bool TryParseExact(
        string? text, string format, IFormatProvider provider, DateTimeStyles style, out DateOnly date)
    {
        bool parsed = DateTime.TryParseExact(text, format, provider, style, out DateTime day);
        date = new DateOnly(day.Date);
        return parsed;
    }

    public string ToString(string format, IFormatProvider provider) => Day.ToString(format, provider);

    public int CompareTo(DateOnly other) => Day.CompareTo(other.Day);
}
