/*
 * Pull request with id, title, status, creation date, creator, reviewers carrying votes, url and
 * repository.
 */
using System;
using System.Collections.Generic;
using Web.Models;

namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class PullRequestDto
    {
        public int PullRequestId { get; set; }
        public string Title { get; set; }
        public PullRequestStatus Status { get; set; }
        public DateTime CreationDate { get; set; }
        public UserDto CreatedBy { get; set; }
        public List<UserDtoWithVote> Reviewers { get; set; }
        public string Url { get; set; }
        public GitRepositoryDto Repository { get; set; }

        /// <summary>
        /// Returns only Title, so lists and log output show the pull request title; it is null when
        /// Title is unset.
        /// </summary>
        public override string ToString()
        {
            return Title;
        }
    }
}
