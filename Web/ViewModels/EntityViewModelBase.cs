/*
 * Holds the identity shared by entity view models: an ID that must not be null or empty, a URI
 * that must not be null, and an optional name and web link.
 */
using System;
using System.Collections.Generic;
using Jalrivan.Entities;
using Jalrivan.Entities.Uri.V1;

namespace Web.ViewModels
{
    public abstract class EntityViewModelBase : IEntityViewModel
    {
        public EntityViewModelBase(string id, string name, string webUrl, EntityUri uri)
        {
            if (string.IsNullOrEmpty(id)) {throw new ArgumentException("Value cannot be null or empty.", nameof(id));}

            Id = id;
            Name = name;
            WebUrl = webUrl;
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
        }

        /// <summary>
        ///     Gets the ID.
        /// </summary>
        public string Id { get; }

        /// <summary>
        ///     Gets the name.
        /// </summary>
        public string Name { get; }

        /// <inheritdoc />
        public string WebUrl { get; }

        /// <inheritdoc />
        public EntityUri Uri { get; }

        /// <summary>
        /// Yields only this instance. Overriding types can yield nested entities after it.
        /// </summary>
        public virtual IEnumerable<EntityViewModelBase> GetEntityWithDescendants()
        {
            yield return this;
        }

        public override string ToString()
        {
            // With an empty name and ID 42 this gives "Id: 42". With the name "Nightly" it gives
            // "Nightly, Id: 42".
            return string.IsNullOrEmpty(Name) ? $"Id: {Id}" : $"{Name}, {nameof(Id)}: {Id}";
        }
    }
}
