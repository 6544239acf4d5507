/*
 * One source change of a build. The adapter takes the committer from User when User has an Id, and
 * otherwise from UserName.
 */
using System;

namespace Web.Services.TeamCity.Entities
{
    public class ChangeDto
    {
        public string WebLink { get; set; }
        public string Id { get; set; }
        public DateTime Date { get; set; }
        public string Comment { get; set; }
        public string UserName { get; set; }
        
        public UserDto User { get; set; }
    }
}
