/*
 * Account update request that requires both first and last name.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages
{
	public class UpdateAccountRequest
	{
		[Required]
		public string FirstName { get; set; }
		[Required]
		public string LastName { get; set; }
	}
}
