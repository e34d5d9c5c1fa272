/*
 * Stand-in for the forms core package: the form model that the plug-in sends to the graph and the
 * repository that builds it from the form block which the CMS stand-in holds for a guid, language
 * and version. Only the members that the plug-in calls.
 */
using System.Globalization;
using EPiServer;
using EPiServer.Forms.Implementation.Elements;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Optimizely.Cms.Forms.Core.Model;

namespace Optimizely.Cms.Forms.Core.Model
{
    public class FormContainer
    {
        public string Key { get; set; } = string.Empty;
        public string Locale { get; set; } = string.Empty;
        public Dictionary<string, object?> Properties { get; set; } = new();
        public Dictionary<string, string> Localizations { get; set; } = new();
        public IEnumerable<FormElement> FormElements { get; set; } = new List<FormElement>();
    }

    public class FormElement
    {
        public string Key { get; set; } = string.Empty;
        public string ElementType { get; set; } = string.Empty;
        public int SortOrder { get; set; }
        public Dictionary<string, object?> Properties { get; set; } = new();
    }
}

namespace Optimizely.Cms.Forms.Core
{
    public interface IFormRepository
    {
        Task<FormContainer> GetAsync(string key, string language, string version, CancellationToken cancellationToken = default);
    }

    /// <summary>Reads the form block version from the CMS stand-in; the key is the guid in "N" form.</summary>
    public class FormRepository : IFormRepository
    {
        private readonly InMemoryContentStore _store;

        public FormRepository(InMemoryContentStore store) => _store = store;

        public Task<FormContainer> GetAsync(string key, string language, string version, CancellationToken cancellationToken = default)
        {
            var block = _store.Versions.OfType<FormContainerBlock>().FirstOrDefault(b =>
                    b.ContentGuid.ToString("N") == key && b.Language.Name == language &&
                    b.ContentLink.WorkID.ToString(CultureInfo.InvariantCulture) == version)
                ?? throw new InvalidOperationException($"No form {key} in '{language}', version {version}.");

            return Task.FromResult(new FormContainer
            {
                Key = key,
                Locale = language,
                Properties = new() { ["Title"] = block.Title },
                Localizations = block.Localizations,
                FormElements = block.Elements
            });
        }
    }
}

namespace Optimizely.Cms.Forms.Core.DependencyInjection
{
    public static class FormsCoreServiceCollectionExtensions
    {
        public static IServiceCollection AddOptimizelyFormsCore(this IServiceCollection services)
        {
            services.TryAddSingleton<IFormRepository, FormRepository>();
            return services;
        }
    }
}
