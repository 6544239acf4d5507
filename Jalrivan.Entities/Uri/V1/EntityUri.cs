using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Jalrivan.Entities.Uri.V1
{
    /// <summary>
    /// One segment of an entity path: server type / server / space / section / item / ... Each
    /// segment's id is escaped, and the segments are joined by '/'. Two URIs are equal when their
    /// types and paths are. In JSON a URI is that path string.
    /// </summary>
    [JsonConverter(typeof(EntityUriJsonConverter))]
    public abstract class EntityUri
    {
        private readonly EntityUri parent;
        private string path;

        protected EntityUri(string id)
        {
            Id = id;
        }

        protected EntityUri(EntityUri parent, string id) : this(id)
        {
            this.parent = parent;
        }

        public string Id { get; }

        public abstract UriSegmentType Type { get; }

        protected T GetParent<T>() where T : EntityUri
        {
            return (T)parent;
        }

        /// <summary>
        /// The fixed id of a section segment.
        /// </summary>
        public static string GetSection(UriSegmentType sectionType)
        {
            return sectionType.ToString();
        }

        public T GetAncestorOfType<T>() where T : EntityUri
        {
            return parent?.GetAncestorOrSelfOfType<T>();
        }

        public T GetAncestorOrSelfOfType<T>() where T : EntityUri
        {
            return this as T ?? GetAncestorOfType<T>();
        }

        public IEnumerable<EntityUri> GetSelfWithAncestors()
        {
            for (var uri = this; uri != null; uri = uri.parent)
            {
                yield return uri;
            }
        }

        /// <summary>
        /// Reads back what ToString writes; throws FormatException for any other string.
        /// </summary>
        public static EntityUri Create(string uri)
        {
            var ids = (uri ?? throw new System.ArgumentNullException(nameof(uri))).Split('/').Select(System.Uri.UnescapeDataString).ToArray();
            EntityUri result = new ServerTypeUri(ids[0]);
            for (int i = 1; i < ids.Length; i++)
            {
                result = CreateChild(result, ids[i]) ?? throw new System.FormatException($"'{uri}' is not an entity URI");
            }

            return result;
        }

        private static EntityUri CreateChild(EntityUri parent, string id)
        {
            switch (parent)
            {
                case ServerTypeUri serverType: return serverType.AddServer(id);
                case ServerUri server: return server.AddSpace(id);
                case SpaceUri space when id == GetSection(UriSegmentType.BuildDefinitionSection): return space.AddBuildDefinitionSection();
                case SpaceUri space when id == GetSection(UriSegmentType.ReleaseDefinitionSection): return space.AddReleaseDefinitionSection();
                case SpaceUri space when id == GetSection(UriSegmentType.WorkItemQuerySection): return space.AddWorkItemQuerySection();
                case SpaceUri space when id == GetSection(UriSegmentType.WorkItemSection): return space.AddWorkItemSection();
                case SpaceUri space when id == GetSection(UriSegmentType.TeamMemberSection): return space.AddTeamMemberSection();
                case SpaceUri space when id == GetSection(UriSegmentType.PullRequestSection): return space.AddPullRequestSection();
                case BuildDefinitionSectionUri section: return section.AddBuildDefinition(id);
                case BuildDefinitionUri buildDefinition: return buildDefinition.AddBranch(id);
                case BuildBranchUri branch: return branch.AddBuild(id);
                case ReleaseDefinitionSectionUri section: return section.AddReleaseDefinition(id);
                case ReleaseDefinitionUri releaseDefinition: return releaseDefinition.AddRelease(id);
                case ReleaseUri release: return release.AddEnvironment(id);
                case WorkItemQuerySectionUri section: return section.AddWorkItemQuery(id);
                case WorkItemSectionUri section: return section.AddWorkItem(id);
                case TeamMemberSectionUri section: return section.AddTeamMember(id);
                case PullRequestSectionUri section: return section.AddPullRequest(id);
                default: return null;
            }
        }

        public override string ToString()
        {
            return path ??= (parent == null ? "" : parent + "/") + System.Uri.EscapeDataString(Id);
        }

        public override bool Equals(object obj)
        {
            return obj is EntityUri other && other.Type == Type && other.ToString() == ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        private class EntityUriJsonConverter : JsonConverter
        {
            public override bool CanConvert(System.Type objectType)
            {
                return typeof(EntityUri).IsAssignableFrom(objectType);
            }

            public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
            {
                return reader.TokenType == JsonToken.Null ? null : Create((string)reader.Value);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(value.ToString());
            }
        }
    }
}
