/*
 * Builds dashboard contexts from the configured user and the server user accounts reported so far.
 * Reporting and context creation lock the same set, so a context is never built while an add is in
 * progress. The set drops duplicate accounts according to User's equality.
 */
using System.Collections.Generic;
using Jalrivan.Entities;
using Web.ViewModels;

namespace Web.Services
{
    public class DashboardContextManager : IDashboardContextManager
    {
        private readonly IConfigurationManager configurationManager;
        private readonly HashSet<User> serverUsers = new HashSet<User>();

        public DashboardContextManager(IConfigurationManager configurationManager)
        {
            this.configurationManager = configurationManager;
        }

        public DashboardContext GetDashboardContext()
        {
            JalrivanUser user = configurationManager.JalrivanUser;

            lock (serverUsers)
            {
                return new DashboardContext(user, serverUsers);
            }
        }

        public void ReportServerUserAccount(User user)
        {
            lock (serverUsers)
            {
                serverUsers.Add(user);
            }
        }
    }
}
