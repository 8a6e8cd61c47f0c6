// Replaces the outside parser library StParser; written from the calls that src/ makes to it.
// Literal values: integers, REAL, TIME (milliseconds) and DT (seconds since 2000-01-01).
using System.Globalization;

namespace StParser.Parsers;

public sealed class UnixDateTimeSince2000Converter
{
    private static readonly DateTime Epoch = new(2000, 1, 1);

    private UnixDateTimeSince2000Converter()
    {
    }

    public static UnixDateTimeSince2000Converter Instance { get; } = new();

    // Whole seconds from 2000-01-01T00:00:00 to the given wall-clock time, clamped to the uint range.
    public uint ConvertFrom(DateTime dateTime)
    {
        long seconds = (dateTime.Ticks - Epoch.Ticks) / TimeSpan.TicksPerSecond;
        return (uint)Math.Clamp(seconds, 0, uint.MaxValue);
    }
}

internal static class Literals
{
    // 123, 1_000, 16#FF, 2#1010, 8#17
    public static bool TryParseInteger(string text, out uint value)
    {
        value = 0;
        text = text.Replace("_", "");
        int hash = text.IndexOf('#');
        if (hash < 0)
            return uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        if (!int.TryParse(text[..hash], NumberStyles.None, CultureInfo.InvariantCulture, out int radix)
            || radix is not (2 or 8 or 16) || hash == text.Length - 1)
            return false;
        ulong result = 0;
        foreach (char c in text[(hash + 1)..])
        {
            int digit = Uri.IsHexDigit(c) ? Uri.FromHex(c) : radix;
            if (digit >= radix)
                return false;
            result = result * (ulong)radix + (ulong)digit;
            if (result > uint.MaxValue)
                return false;
        }
        value = (uint)result;
        return true;
    }

    public static bool TryParseReal(string text, out float value)
        => float.TryParse(text.Replace("_", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
           && float.IsFinite(value);

    // T#1h2m3s4ms, TIME#1.5s, T#2d_3h: the total in milliseconds.
    public static bool TryParseTime(string text, out uint milliseconds)
    {
        milliseconds = 0;
        var body = text[(text.IndexOf('#') + 1)..].Replace("_", "").ToLowerInvariant();
        double total = 0;
        int i = 0;
        while (i < body.Length)
        {
            int start = i;
            while (i < body.Length && (char.IsDigit(body[i]) || body[i] == '.')) i++;
            if (!double.TryParse(body[start..i], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double number))
                return false;
            start = i;
            while (i < body.Length && char.IsLetter(body[i])) i++;
            double? scale = body[start..i] switch
            {
                "d" => 86_400_000, "h" => 3_600_000, "m" => 60_000, "s" => 1000, "ms" => 1, "us" => 0.001, "ns" => 0.000001,
                _ => null,
            };
            if (scale is null)
                return false;
            total += number * scale.Value;
        }
        total = Math.Round(total);
        if (body.Length == 0 || total > uint.MaxValue)
            return false;
        milliseconds = (uint)total;
        return true;
    }

    // DT#2020-01-31-12:30:00 (seconds and a fraction are optional): seconds since 2000-01-01.
    public static bool TryParseDateTime(string text, out uint seconds)
    {
        seconds = 0;
        var body = text[(text.IndexOf('#') + 1)..].Replace("_", "");
        string[] formats = ["yyyy-M-d-H:m:s", "yyyy-M-d-H:m:s.FFFFFFF", "yyyy-M-d-H:m"];
        if (!DateTime.TryParseExact(body, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime)
            || dateTime < new DateTime(2000, 1, 1)
            || (dateTime - new DateTime(2000, 1, 1)).TotalSeconds > uint.MaxValue)
            return false;
        seconds = UnixDateTimeSince2000Converter.Instance.ConvertFrom(dateTime);
        return true;
    }
}
