/*
 * Base state for a monitored entity, carrying only a non-empty id and a descendant walk that
 * yields itself unless overridden.
 */
using System;
using System.Collections.Generic;

namespace Web.Models;

public class EntityState
{
    public EntityState(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(id));
        }
        
        this.Id = id;
    }

    public string Id { get; }

    public virtual IEnumerable<EntityState> GetEntityWithDescendants()
    {
        yield return this;
    }
}
