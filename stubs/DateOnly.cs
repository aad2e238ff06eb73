// Stand-in for .NET's System.DateOnly, which .NET Framework 4.8 lacks.
using System.Globalization;

namespace System;

/// <summary>A calendar date without a time of day.</summary>
public readonly struct DateOnly : IEquatable<DateOnly>, IComparable<DateOnly>
{
    // Always midnight with DateTimeKind.Unspecified, so Ticks alone identifies the date.
    private readonly DateTime _date;

    /// <summary>Creates the date; throws ArgumentOutOfRangeException for a date that does not exist.</summary>
    public DateOnly(int year, int month, int day) => _date = new DateTime(year, month, day);

    private DateOnly(DateTime date) => _date = date;

    /// <summary>The year, 1 to 9999.</summary>
    public int Year => _date.Year;

    /// <summary>The month, 1 to 12.</summary>
    public int Month => _date.Month;

    /// <summary>The day of the month, 1 to 31.</summary>
    public int Day => _date.Day;

    /// <summary>The date part of <paramref name="dateTime"/>; its time and kind are dropped.</summary>
    public static DateOnly FromDateTime(DateTime dateTime) =>
        new(DateTime.SpecifyKind(dateTime.Date, DateTimeKind.Unspecified));

    /// <summary>Formats the date with a DateTime format string such as "MMMM d, yyyy".</summary>
    public string ToString(string? format, IFormatProvider? provider) => _date.ToString(format, provider);

    /// <summary>Formats the date with the current culture's short date pattern.</summary>
    public override string ToString() => _date.ToString("d", CultureInfo.CurrentCulture);

    /// <inheritdoc />
    public bool Equals(DateOnly other) => _date.Ticks == other._date.Ticks;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => _date.Ticks.GetHashCode();

    /// <inheritdoc />
    public int CompareTo(DateOnly other) => _date.Ticks.CompareTo(other._date.Ticks);

    /// <summary>True when both are the same date.</summary>
    public static bool operator ==(DateOnly left, DateOnly right) => left.Equals(right);

    /// <summary>True when the dates differ.</summary>
    public static bool operator !=(DateOnly left, DateOnly right) => !left.Equals(right);
}
