/*
 * State of one release: its name, link, creation and last change times, creator and environments.
 * It sits between ReleaseDefinitionState, which lists releases, and ReleaseEnvironmentState, which
 * describes each environment. All values are set in the constructor and cannot change afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Jalrivan.Entities;

namespace Web.Models
{
    public class ReleaseState : EntityState
    {
        public ReleaseState(string id, string name, DateTime creationDate, DateTime lastChangeDate, User createdByUser,
            string webUrl, IEnumerable<ReleaseEnvironmentState> environments) : base(id)
        {
            Name = name;
            CreationDate = creationDate;
            LastChangeDate = lastChangeDate;
            CreatedByUser = createdByUser;
            WebUrl = webUrl;
            Environments = environments.ToImmutableList();
        }

        public string Name { get; }
        public string WebUrl { get; }
        public DateTime CreationDate { get; }
        public DateTime LastChangeDate { get; }
        public User CreatedByUser { get; }

        public ImmutableList<ReleaseEnvironmentState> Environments { get; }
    }
}
