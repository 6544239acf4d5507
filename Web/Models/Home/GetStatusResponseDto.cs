using Jalrivan.Entities;

namespace Web.Models.Home
{
    public class GetStatusResponseDto
    {
        public Severity StatusCode { get; set; }
        public bool NeedsAttention { get; set; }
        public bool InFocusMode { get; set; }
    }
}
