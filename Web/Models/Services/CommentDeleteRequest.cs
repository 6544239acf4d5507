using System;

namespace Web.Models.Services
{
    public class CommentDeleteRequest
    {
        public string EntityUri { get; set; }
        public Guid CommentId { get; set; }
    }
}
