using System.Text.RegularExpressions;

namespace GARRORA.Services.Alerts;

/// <summary>
/// Replaces {{Key}} tokens (spaces inside the braces allowed) with the given values; a token
/// without a value stays as written.
/// </summary>
public class NotificationTemplateEngine : INotificationTemplateEngine
{
    private static readonly Regex Token = new(@"\{\{\s*([^{}\s]+)\s*\}\}", RegexOptions.Compiled);

    public string Render(string template, IReadOnlyDictionary<string, string> values)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;
        return Token.Replace(template, m => values.TryGetValue(m.Groups[1].Value, out var value) ? value ?? "" : m.Value);
    }
}
