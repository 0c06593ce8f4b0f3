using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PlayerPinColors.Core.Logging;

/// <summary>
/// Makes copies of logs that a player can share: every registered name or id is replaced by a
/// placeholder such as Character1 or PlatformID2. Safe to use from several threads.
/// </summary>
public sealed class LogCleaner
{
    /// <summary>
    /// Unicode's isolate marks, made for setting a user's name into a message. They are invisible,
    /// so a marked name still reads naturally in the normal log.
    /// </summary>
    private const char MarkStart = '\u2068';
    private const char MarkEnd = '\u2069';
    private const string MarkedCategory = "Character";
    private static readonly Regex Marked = new(MarkStart + "([^" + MarkEnd + "]*)" + MarkEnd);

    private readonly object _lock = new();
    // File names hold names lowercased, so values are matched ignoring case.
    private readonly Dictionary<string, string> _placeholders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _counts = new(StringComparer.Ordinal);

    /// <summary>
    /// Example: the first "Character" value becomes Character1, the second Character2. A value
    /// registered again keeps its first placeholder; a null or blank value is ignored.
    /// </summary>
    public void Register(string category, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var trimmed = value.Trim();
        lock (_lock)
        {
            if (_placeholders.ContainsKey(trimmed)) return;
            _counts.TryGetValue(category, out var count);
            _counts[category] = ++count;
            _placeholders[trimmed] = category + count;
        }
    }

    /// <summary>The user and machine names, so home folders in paths are masked too.</summary>
    public void RegisterThisComputer()
    {
        Register("User", Environment.UserName);
        Register("Computer", Environment.MachineName);
    }

    /// <summary>
    /// Replaces every registered value, longest first, and every marked name, registered or not.
    /// Nothing else in the text changes.
    /// </summary>
    public string Clean(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        lock (_lock)
        {
            foreach (Match match in Marked.Matches(text))
                Register(MarkedCategory, match.Groups[1].Value);

            // One pass over the text, so a placeholder is never itself searched for names.
            var values = _placeholders.Keys.OrderByDescending(value => value.Length).Select(Regex.Escape);
            var pattern = Marked + (_placeholders.Count > 0 ? "|" + string.Join("|", values) : string.Empty);
            return Regex.Replace(text, pattern, match =>
            {
                var value = match.Groups[1].Success ? match.Groups[1].Value.Trim() : match.Value;
                return _placeholders.TryGetValue(value, out var placeholder) ? placeholder : match.Value;
            }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }

    public static string MarkName(string name) => MarkStart + (name ?? string.Empty) + MarkEnd;

    /// <summary>
    /// Example: "steam_1_bob.cfg" with the name "Bob" marks "bob", keeping the text's own letter
    /// case.
    /// </summary>
    public static string MarkNameIn(string text, string name)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(name)) return text;
        return Regex.Replace(text, Regex.Escape(name.Trim()), match => MarkName(match.Value),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Example: ".../debug/ppc_colorcheck.log" gives ".../debug/ppc_colorcheck_clean.log".</summary>
    public static string CleanPath(string path) =>
        Path.Combine(Path.GetDirectoryName(path) ?? string.Empty,
            Path.GetFileNameWithoutExtension(path) + "_clean" + Path.GetExtension(path));
}
