/*
 * Base metadata for a displayable entity: validated id and name plus an unchecked web URL, a
 * readable ToString and a descendant walk that derived types can widen.
 */
using System;
using System.Collections.Generic;

namespace Web.Models;

public abstract class EntityMetadata
{
    protected EntityMetadata(string id, string name, string webUrl)
    {
        if (name == null)
        {
            throw new ArgumentNullException(nameof(name));
        }

        // Stricter than EntityState, which only rejects null or empty ids; here whitespace-only
        // ids fail too, while an empty name is allowed.
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(id));
        }

        this.Id = id;
        this.Name = name;
        this.WebUrl = webUrl;
    }

    public string Id { get; }

    public string Name { get; }

    public string WebUrl { get; }

    public override string ToString()
    {
        // For name "Nightly" and id "42" this gives "Nightly, Id: 42", and with an empty name just
        // "Id: 42".
        return !string.IsNullOrEmpty(this.Name) ? $"{this.Name}, {nameof(this.Id)}: {this.Id}" : nameof(this.Id) + ": " + this.Id;
    }

    public virtual IEnumerable<EntityMetadata> GetEntityWithDescendants()
    {
        yield return this;
    }
}
