/*
 * Immutable snapshot of one pull request, kept as state under the base Id. It holds the title,
 * status, creation time, link, author, reviewers, incoming and outgoing flags, whether it has
 * reviews, and a vote, all set once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Jalrivan.Entities;

namespace Web.Models
{
    public class PullRequestState : EntityState
    {
        public PullRequestState(string id, string title, PullRequestStatus status, DateTime created, string webUrl, User createdBy, 
            IEnumerable<User> reviewers, bool isIncoming, bool isOutgoing, bool hasReviews, PullRequestVote myVote) : base(id)
        {
            Title = title;
            Status = status;
            Created = created;
            WebUrl = webUrl;
            CreatedBy = createdBy;
            IsIncoming = isIncoming;
            IsOutgoing = isOutgoing;
            HasReviews = hasReviews;
            MyVote = myVote;
            // Turns the reviewer sequence into an immutable list once, so later changes to the
            // caller's collection do not reach this state.
            Reviewers = reviewers.ToImmutableList();
        }

        public string Title { get; }
        public PullRequestStatus Status { get; }
        public DateTime Created { get; }
        public string WebUrl { get; }
        public User CreatedBy { get; }
        public bool IsIncoming { get; }
        public bool IsOutgoing { get; }
        public bool HasReviews { get; }
        public ImmutableList<User> Reviewers { get; }
        public PullRequestVote MyVote { get; }

        /// <summary>
        /// Returns only the title, so logs and debugger views show the pull request by its title.
        /// </summary>
        public override string ToString()
        {
            return Title;
        }
    }
}
