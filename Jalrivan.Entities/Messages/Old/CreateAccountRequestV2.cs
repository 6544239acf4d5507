/*
 * Older account creation request in which email and password are required, while the name, company
 * and job title fields are optional.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages.Old
{
	public class CreateAccountRequestV2
	{
		[Required]
		public string Email { get; set; }
		[Required]
		public string Password { get; set; }
		public string  FirstName { get; set; }
		public string  LastName { get; set; }
		public string CompanyName { get; set; }
		public string JobTitle { get; set; }
	}
}
