/*
 * Sign-in result holding the user id, the email and a new-user flag.
 */
using System;

namespace Jalrivan.Entities.Messages
{
	public class CompleteSignInResponse
	{
		public Guid UserId { get; set; }
		public string Email { get; set; }
		public bool IsNewUser { get; set; }
	}
}
