/*
 * View model for one entity: id, name, web link and URI. It yields itself as the only member of
 * its entity tree, and subclasses can override that to add descendants.
 */
using Jalrivan.Entities.Uri.V1;
using System;
using System.Collections.Generic;
using Web.Services;
using Web.Utils;

namespace Web.ViewModels
{
    public class EntityViewModel : IEntityViewModel
    {
        public EntityViewModel(
            string id,
            string name,
            string webUrl,
            EntityUri uri)
        {
            // The id must be non-empty, but name and webUrl may be null or empty.
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(id));
            }

            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }

            Id = id;
            Name = name;
            WebUrl = webUrl;
            Uri = uri;
        }

        /// <summary>
        /// The base case yields only this entity; an override can also yield child entities.
        /// </summary>
        public virtual IEnumerable<EntityViewModel> GetEntityWithDescendants()
        {
            yield return this;
        }

        public override string ToString()
        {
            // With no name, an entity with id "7" prints "Id: 7"; with name "Build", it prints
            // "Build, Id: 7".
            if (string.IsNullOrEmpty(Name))
            {
                return $"Id: {Id}";
            }
            else
            {
                return $"{Name}, Id: {Id}";
            }
        }

        public string Id { get; }
        public string Name { get; }
        public string WebUrl { get; }
        public EntityUri Uri { get; }
    }
}
