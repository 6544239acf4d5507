/*
 * Release definition metadata: the base id, name and link, plus a category string stored as given.
 */
namespace Web.Models
{
    public class ReleaseDefinitionMetadata : EntityMetadata
    {
        public ReleaseDefinitionMetadata(string id, string name, string webUrl, string category)
            : base(id, name, webUrl)
        {
            Category = category;
        }

        public string Category { get; }
    }
}
