using System;

namespace Web.Models.Services
{
    public class CommentCreateRequest
    {
        public string EntityUri { get; set; }
        public string Message { get; set; }
        public Guid? ActivityId { get; set; }
    }
}
