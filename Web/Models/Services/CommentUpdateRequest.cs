using System;

namespace Web.Models.Services
{
    public class CommentUpdateRequest
    {
        public string EntityUri { get; set; }
        public Guid CommentId { get; set; }
        public string Message { get; set; }
    }
}
