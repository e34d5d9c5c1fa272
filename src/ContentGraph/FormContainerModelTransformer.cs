/*
 * Turns a form's sync model into its graph document: one line of JSON (a line of the NDJSON bulk
 * stream) holding the form container's properties under the names that the schema gives them and
 * the sync fields beside them.
 */
using System.Text.Json;
using Optimizely.Cms.Forms.ContentGraph.Internal;

namespace Optimizely.Cms.Forms.ContentGraph;

internal class FormContainerModelTransformer
{
    public string TransformAndConvertToJson(FormIndexingScope indexingScope, FormContainerSyncModel syncModel)
    {
        return JsonSerializer.Serialize(syncModel);
    }
}
