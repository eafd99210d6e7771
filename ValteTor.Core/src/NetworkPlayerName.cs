/*
 * Makes a display name by trimming it, dropping control characters and keeping at most 24
 * characters; null, blank or all-control input returns the fallback, so "\tAnn\n" becomes "Ann".
 */
using System;
using System.Text;

namespace ValteTor.Core;

/// <summary>Wire-safe display names for peer identification.</summary>
public static class NetworkPlayerName
{
    public const int MaxLength = 24;

    public static string Normalize(string value, string fallback = "")
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;

        var builder = new StringBuilder(MaxLength);
        foreach (char character in value.Trim())
        {
            if (char.IsControl(character)) continue;
            builder.Append(character);
            if (builder.Length >= MaxLength) break;
        }

        var name = builder.ToString();
        return name.Length == 0 ? fallback : name;
    }
}
