/*
 * Stand-in for the CMS, the host program that loads the plug-in: the content, security, content
 * type and permanent-link members that the plug-in calls, served from one in-memory store whose
 * content the host's start-up adds. It is not the CMS: it only lets the plug-in's code run.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Principal;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.Web;
using Optimizely.ContentGraph.Cms.Core.Internal;
using Optimizely.ContentGraph.Cms.NetCore.Core.Internal;

namespace EPiServer.Core
{
    /// <summary>A content item (ID) or one of its versions (WorkID above 0).</summary>
    public record ContentReference(int ID, int WorkID = 0);

    public interface IContent
    {
        ContentReference ContentLink { get; set; }
        Guid ContentGuid { get; set; }
        int ContentTypeID { get; set; }
        bool IsDeleted { get; set; }
    }

    public interface IVersionable
    {
        VersionStatus Status { get; set; }
        DateTime? StartPublish { get; set; }
        DateTime? StopPublish { get; set; }
    }

    public interface ILocale
    {
        CultureInfo Language { get; }
    }

    public enum VersionStatus { CheckedOut, CheckedIn, Published, PreviouslyPublished }

    /// <summary>A block of any type: the store gives it its content type id.</summary>
    public class BasicContent : IContent, IVersionable, ILocale
    {
        public ContentReference ContentLink { get; set; } = new(0);
        public Guid ContentGuid { get; set; }
        public int ContentTypeID { get; set; }
        public bool IsDeleted { get; set; }
        public VersionStatus Status { get; set; }
        public DateTime? StartPublish { get; set; }
        public DateTime? StopPublish { get; set; }
        public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;
    }
}

namespace EPiServer.Forms.Implementation.Elements
{
    using Optimizely.Cms.Forms.Core.Model;

    /// <summary>The form's content type: what an editor puts into a form.</summary>
    public class FormContainerBlock : BasicContent
    {
        public string? Title { get; set; }
        public Dictionary<string, string> Localizations { get; set; } = new();
        public List<FormElement> Elements { get; set; } = new();
    }
}

namespace EPiServer
{
    public interface IContentLoader
    {
        bool TryGet<T>(Guid contentGuid, [MaybeNullWhen(false)] out T content) where T : IContent;
    }

    /// <summary>
    /// The CMS's content database, held in memory: every version that the host adds, the access
    /// entries of each content item and the ids of the content types in use.
    /// </summary>
    public class InMemoryContentStore : IContentLoader, IContentTypeRepository, IContentSecurityRepository,
        IPermanentLinkMapper, IContentIndexingLoader, ILanguagesResolver
    {
        private readonly List<IContent> _versions = new();
        private readonly Dictionary<int, ContentSecurityDescriptor> _security = new();
        private readonly Dictionary<Type, int> _contentTypeIds = new();

        public IReadOnlyList<IContent> Versions => _versions;

        /// <summary>Adds one version; the access entries, when given, apply to the whole content item.</summary>
        public T Add<T>(T content, params AccessControlEntry[] access) where T : IContent
        {
            content.ContentTypeID = GetContentTypeId(content.GetType());
            _versions.Add(content);
            if (access.Length > 0)
            {
                _security[content.ContentLink.ID] = new ContentSecurityDescriptor(access);
            }
            return content;
        }

        /// <summary>By guid the published version (WorkID 0) is preferred over the drafts.</summary>
        public bool TryGet<T>(Guid contentGuid, [MaybeNullWhen(false)] out T content) where T : IContent
        {
            content = _versions.OfType<T>().Where(c => c.ContentGuid == contentGuid)
                .OrderBy(c => c.ContentLink.WorkID).FirstOrDefault();
            return content != null;
        }

        public IContent? Load(ContentReference contentReference) =>
            _versions.FirstOrDefault(c => c.ContentLink == contentReference);

        public ContentType? Load<T>() => new() { ID = GetContentTypeId(typeof(T)) };

        public ContentSecurityDescriptor Get(ContentReference? contentLink) =>
            contentLink != null && _security.TryGetValue(contentLink.ID, out var descriptor)
                ? descriptor
                : new ContentSecurityDescriptor(Array.Empty<AccessControlEntry>());

        public PermanentLinkMap? Find(Guid contentGuid) =>
            TryGet<IContent>(contentGuid, out var content) ? new PermanentLinkMap(contentGuid, new(content.ContentLink.ID)) : null;

        public PermanentLinkMap? Find(ContentReference contentReference) =>
            _versions.Where(c => c.ContentLink.ID == contentReference.ID)
                .Select(c => new PermanentLinkMap(c.ContentGuid, new(c.ContentLink.ID))).FirstOrDefault();

        public IEnumerable<string> GetUsedLanguages() =>
            _versions.OfType<ILocale>().Select(c => c.Language.Name).Distinct().ToList();

        private int GetContentTypeId(Type type)
        {
            if (!_contentTypeIds.TryGetValue(type, out var id))
            {
                _contentTypeIds[type] = id = _contentTypeIds.Count + 1;
            }
            return id;
        }
    }
}

namespace EPiServer.DataAbstraction
{
    public class ContentType
    {
        public int ID { get; set; }
    }

    public interface IContentTypeRepository
    {
        ContentType? Load<T>();
    }

    public interface IContentSecurityRepository
    {
        ContentSecurityDescriptor Get(ContentReference? contentLink);
    }

    public record ContentSecurityDescriptor(IEnumerable<AccessControlEntry> Entries);
}

namespace EPiServer.Security
{
    public interface IPrincipalAccessor
    {
        IPrincipal Principal { get; set; }
    }

    public class PrincipalAccessor : IPrincipalAccessor
    {
        public IPrincipal Principal { get; set; } = new GenericPrincipal(new GenericIdentity(string.Empty), null);
    }

    public record AccessControlEntry(string Name, AccessLevel Access, SecurityEntityType EntityType);

    [Flags]
    public enum AccessLevel { NoAccess = 0, Read = 1, Create = 2, Edit = 4, Delete = 8, Publish = 16 }

    public enum SecurityEntityType { Role, User }
}

namespace EPiServer.Web
{
    public record PermanentLinkMap(Guid ContentGuid, ContentReference ContentReference);

    public interface IPermanentLinkMapper
    {
        PermanentLinkMap? Find(Guid contentGuid);
        PermanentLinkMap? Find(ContentReference contentReference);
    }
}

namespace EPiServer.AddOns.Helpers
{
    public static class ContentReferenceExtensions
    {
        /// <summary>The host's permanent-link map, set by its start-up.</summary>
        public static IPermanentLinkMapper? PermanentLinkMapper { get; set; }

        public static Guid GetContentGuid(this ContentReference contentReference) =>
            PermanentLinkMapper?.Find(contentReference)?.ContentGuid ?? Guid.Empty;
    }
}
