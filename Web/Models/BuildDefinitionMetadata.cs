/*
 * Build definition metadata that adds a free category string to the id, name and web URL.
 */
namespace Web.Models;

public class BuildDefinitionMetadata : EntityMetadata
{
    public BuildDefinitionMetadata(string id, string name, string webUrl, string category)
        : base(id, name, webUrl)
    {
        this.Category = category;
    }

    public string Category { get; }
}
