/*
 * Carries the current user and whether users can be detected, for view-model construction.
 */
using Jalrivan.Entities;

namespace Web.ViewModels
{
	public class ServerContext
	{
		public ServerContext(User currentUser, bool canDetectUsers)
		{
			CurrentUser = currentUser;
			CanDetectUsers = canDetectUsers;
		}

		public User CurrentUser { get; }
		public bool CanDetectUsers { get; }
	}
}
