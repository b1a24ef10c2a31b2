using Microsoft.Maui.ApplicationModel;

namespace HL7Insight.App.Services;

/// <summary>
/// The commercial legal documents shipped with the application and the
/// public website address that points at the same wording.
///
/// Markdown only, shown as text — no HTML or script is ever rendered from
/// these files.
/// </summary>
public static class LegalDocuments
{
    /// <summary>
    /// The product website, where the same wording is published.
    /// </summary>
    public const string WebsiteUrl = "https://www.product-site.example";

    /// <summary>End User Licence Agreement.</summary>
    public static readonly Document Eula = new(
        "End User Licence Agreement", "EULA.md",
        "The terms you accepted when installing ObtaVio.");

    /// <summary>Privacy Policy.</summary>
    public static readonly Document Privacy = new(
        "Privacy Policy", "PRIVACY.md",
        "What the application stores locally and the little that ever leaves your machine.");

    /// <summary>Open-source component notices.</summary>
    public static readonly Document ThirdParty = new(
        "Third-party notices", "THIRD-PARTY-NOTICES.md",
        "Open-source components redistributed with ObtaVio and their licences.");

    /// <summary>The documents in the order they are presented.</summary>
    public static IReadOnlyList<Document> All => [Eula, Privacy, ThirdParty];

    /// <summary>
    /// The document's text, or <c>null</c> when the document file is absent
    /// or cannot be read.
    /// </summary>
    public static string? TryRead(Document document)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, document.FileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Opens the product website in the system browser.</summary>
    public static Task OpenWebsiteAsync()
        => Launcher.Default.OpenAsync(new Uri(WebsiteUrl));

    /// <summary>A legal document packaged with the application.</summary>
    public sealed record Document(string Title, string FileName, string Description);
}
