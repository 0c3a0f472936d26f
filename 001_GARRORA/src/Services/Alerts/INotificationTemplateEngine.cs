namespace GARRORA.Services.Alerts;

/// <summary>
/// Tokenized notification template engine supporting variable replacement.
/// </summary>
public interface INotificationTemplateEngine
{
    /// <summary>
    /// Render a message template by substituting placeholders with values.
    /// </summary>
    string Render(string template, IReadOnlyDictionary<string, string> values);
}
