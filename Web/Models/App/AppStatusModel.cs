using System;

namespace Web.Models.App
{
    public class AppStatusModel
    {
        public string Status { get; set; }
        public string AppVersion { get; set; }
        public DateTime Time { get; set; }
    }
}
