/*
 * Reads an uploaded file's text entirely in memory and picks a parser from the lowercased
 * extension. PDFs go through PdfPig, a .docx is read from the document XML inside its zip, and
 * plain-text formats go through a UTF-8 reader. The input is first copied into a MemoryStream so
 * each parser gets a seekable stream starting at position zero. Any failure, including an
 * unsupported extension, is logged as a warning and rethrown.
 */
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using UglyToad.PdfPig;
using Microsoft.Extensions.Logging;

namespace GARRORA.Services.AI;

public class InMemoryDocumentExtractor : IInMemoryDocumentExtractor
{
    private readonly ILogger<InMemoryDocumentExtractor> _logger;

    public InMemoryDocumentExtractor(ILogger<InMemoryDocumentExtractor> logger)
    {
        _logger = logger;
    }

    public async Task<string> ExtractTextFromStreamAsync(Stream stream, string fileName, CancellationToken cancellationToken = default)
    {
        // Lowercasing lets .PDF and .pdf take the same branch. A name with no extension gives an
        // empty string and ends in the unsupported-format exception.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();

        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms, cancellationToken);
        // Rewinds after the copy; without it, every parser would start at the end and read
        // nothing.
        ms.Position = 0;

        try
        {
            return ext switch
            {
                ".pdf" => ExtractFromPdf(ms),
                ".docx" => ExtractFromDocx(ms),
                ".txt" or ".tsv" or ".csv" or ".xml" or ".log" or ".json" or ".md" => await ExtractFromTextStreamAsync(ms),
                _ => throw new NotSupportedException($"Unsupported file format: '{ext}'. Supported formats: PDF, Word (.docx), CSV, TXT, JSON.")
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract in-memory text from {FileName}", fileName);
            throw;
        }
    }

    private static string ExtractFromPdf(MemoryStream ms)
    {
        var sb = new StringBuilder();
        using var document = PdfDocument.Open(ms);
        foreach (var page in document.GetPages())
        {
            var text = page.Text;
            // Pages with no text are skipped, so an image-only page adds no blank line.
            if (!string.IsNullOrWhiteSpace(text))
            {
                sb.AppendLine(text);
            }
        }

        var extracted = sb.ToString().Trim();
        // If nothing is left after trimming, a guidance message is returned instead of an empty
        // string.
        if (string.IsNullOrWhiteSpace(extracted))
        {
            return "[The uploaded PDF appears to be a scanned image without an embedded digital text layer. For scanned images, please paste key text details or use a digital PDF notice.]";
        }

        return extracted;
    }

    private static string ExtractFromDocx(MemoryStream ms)
    {
        var sb = new StringBuilder();
        using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
        var entry = archive.GetEntry("word/document.xml");
        if (entry == null)
        {
            return "[Invalid Word document: word/document.xml not found]";
        }

        using var stream = entry.Open();
        var doc = XDocument.Load(stream);
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        // Each w:p paragraph becomes one line by joining its w:t runs with no separator, because
        // Word can split one word across several runs.
        var paragraphs = doc.Descendants(w + "p");
        foreach (var p in paragraphs)
        {
            var runTexts = p.Descendants(w + "t").Select(t => t.Value);
            var paragraphText = string.Join("", runTexts);
            if (!string.IsNullOrWhiteSpace(paragraphText))
            {
                sb.AppendLine(paragraphText);
            }
        }

        return sb.ToString().Trim();
    }

    private static async Task<string> ExtractFromTextStreamAsync(MemoryStream ms)
    {
        // StreamReader still honours a byte-order mark if one is present; without one, the bytes
        // are decoded as UTF-8.
        using var reader = new StreamReader(ms, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }
}
