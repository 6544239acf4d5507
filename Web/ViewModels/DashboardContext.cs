/*
 * Pairs a JalrivanUser with the users of all servers. The users are copied into a HashSet for the
 * Contains checks that mark builds as the current user's; a null collection throws.
 */
using System.Collections.Generic;
using Jalrivan.Entities;

namespace Web.ViewModels
{
    public class DashboardContext
    {
        public DashboardContext(JalrivanUser jalrivanUser, IEnumerable<User> allServersUsers)
        {
            JalrivanUser = jalrivanUser;
            AllServersUsers = new HashSet<User>(allServersUsers);
        }

        public JalrivanUser JalrivanUser { get; }

        public HashSet<User> AllServersUsers { get; }
    }
}
