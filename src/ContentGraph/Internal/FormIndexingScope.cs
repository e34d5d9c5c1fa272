/*
 * Marks the serialization of one form document for the graph: FormSerializer opens it, hands it
 * to the transformer and disposes it once the document's JSON is written.
 */
namespace Optimizely.Cms.Forms.ContentGraph.Internal;

internal sealed class FormIndexingScope : IDisposable
{
    public FormIndexingScope(bool isActive)
    {
        IsActive = isActive;
    }

    public bool IsActive { get; private set; }

    public void Dispose()
    {
        IsActive = false;
    }
}
