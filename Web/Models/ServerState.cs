/*
 * Holds the dynamic state of one server and its spaces, with ways to merge a newer state into it
 * and to trim it to what a request asks for. Each operation returns a new ServerState instead of
 * changing this one.
 */
using Jalrivan.Entities;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Jalrivan.Common;

namespace Web.Models
{
    // State of the entities, do not include metadata, can hold dynamic informationo
    public class ServerState : EntityState
    {
        public ServerState(string id, string serverType, IEnumerable<SpaceState> spaces) : base(id)
        {
            if (spaces == null)
            {
                throw new ArgumentNullException(nameof(spaces));
            }
            if (string.IsNullOrEmpty(serverType))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(serverType));
            }

            Spaces = spaces.ToImmutableList();
            ServerType = serverType;
        }

        public override IEnumerable<EntityState> GetEntityWithDescendants()
        {
            yield return this;

            foreach(var child in Spaces.SelectMany(se => se.GetEntityWithDescendants()))
            {
                yield return child;
            }
        }

        public ImmutableList<SpaceState> Spaces { get; }
        public string ServerType { get; }

        public ServerState ApplyChanges(ServerState other)
        {
            // Spaces are paired by Id. Where the other state has a matching space, its changes are
            // applied to ours; otherwise our space is kept unchanged.
            var spaces = Spaces.FullOuterJoinWithPrimaryMerge(other.Spaces,
                k => k.Id,
                (first, second) => second != null ? first.ApplyChanges(second) : first);

            return new ServerState(Id, ServerType, spaces);
        }

        /// <summary>
        /// Inner join on Id: spaces the request does not name are dropped, and request entries with
        /// no matching space are ignored. Each kept space is trimmed by its own request entry, and
        /// request.Spaces must not be null.
        /// </summary>
        public ServerState Filter(ServerStateRequest request)
        {
            return new ServerState(Id, ServerType, Spaces.Join(request.Spaces, s => s.Id, r => r.Id, (s, r) => s.Filter(r)));
        }
    }
}
