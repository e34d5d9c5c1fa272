/*
 * Extends a form container with the fields the graph sync sends beside it: version status, a
 * content type list holding only FormContainer by default, read-access role and user lists that
 * start empty, and change and publish dates.
 */
using Optimizely.Cms.Forms.Core.Model;

namespace Optimizely.Cms.Forms.ContentGraph;

internal class FormContainerSyncModel : FormContainer
{ 
    /// <summary>
    /// Status, dates and access lists keep their defaults here and must be set separately.
    /// </summary>
    public FormContainerSyncModel(FormContainer formContainer)
    {
        FormElements = formContainer.FormElements;
        Properties = formContainer.Properties;
        Locale = formContainer.Locale;
        Key = formContainer.Key;
        Localizations = formContainer.Localizations;
    }
    
    public string Status { get; set; } = string.Empty;

    public IEnumerable<string> ContentType { get; set; } = new List<string>{nameof(FormContainer)};     

    public IEnumerable<string> RolesWithReadAccess { get; set; } = new List<string>();

    public IEnumerable<string> UsersWithReadAccess { get; set; } = new List<string>();

    public DateTime? Changed { get; set; }

    public DateTime? StartPublish { get; set; }

    public DateTime? StopPublish { get; set; }
}
