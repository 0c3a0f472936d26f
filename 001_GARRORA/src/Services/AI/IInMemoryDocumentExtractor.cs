/*
 * Turns a document stream and its file name into plain text, with cancellation.
 */
using System.Threading;

namespace GARRORA.Services.AI;

public interface IInMemoryDocumentExtractor
{
    Task<String> ExtractTextFromStreamAsync(Stream stream, String fileName, CancellationToken cancellationToken = default);
}
