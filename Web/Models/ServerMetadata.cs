/*
 * Metadata for one server: its type, version, current user, whether it can detect users, and its
 * spaces. The spaces are kept both as an ordered list and as a lookup by space Id.
 * GetEntityWithDescendants flattens the server and everything below it into one sequence.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Jalrivan.Entities;

namespace Web.Models
{
    public class ServerMetadata : EntityMetadata
    {
        public ServerMetadata(string serverType, string id, string name, string webUrl, User currentUser,
            IEnumerable<SpaceMetadata> spaces, bool canDetectUsers, string serverVersion) : base(id, name, webUrl)
        {
            if (spaces == null)
            {
                throw new ArgumentNullException(nameof(spaces));
            }
            if (serverType == null)
            {
                throw new ArgumentNullException(nameof(serverType));
            }

            CurrentUser = currentUser;
            Spaces = spaces.ToImmutableList();
            // ToImmutableDictionary throws on a repeated or null space Id, so every space passed
            // in must have a distinct, non-null Id.
            SpacesDictionary = spaces.ToImmutableDictionary(s => s.Id);
            CanDetectUsers = canDetectUsers;
            ServerType = serverType;
            ServerVersion = serverVersion;
        }

        /// <summary>
        /// Yields the server first, then each space's own descendants in list order, lazily as the
        /// caller enumerates.
        /// </summary>
        public override IEnumerable<EntityMetadata> GetEntityWithDescendants()
        {
            yield return this;

            if (Spaces != null)
            {
                foreach (var child in Spaces.SelectMany(se => se.GetEntityWithDescendants()))
                {
                    yield return child;
                }
            }
        }

        public User CurrentUser { get; }
        public ImmutableList<SpaceMetadata> Spaces { get; }
        public ImmutableDictionary<string, SpaceMetadata> SpacesDictionary { get; }
        public bool CanDetectUsers { get; }
        public string ServerType { get; }
        public string ServerVersion { get; }

        /// <summary>
        /// Reports the number of spaces rather than listing them.
        /// </summary>
        public override string ToString()
        {
            return
                $"{base.ToString()}, {nameof(CurrentUser)}: {CurrentUser}, {nameof(Spaces)}: {Spaces?.Count}";
        }
    }
}
