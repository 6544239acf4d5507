/*
 * Older account update request that requires first and last name, with an optional company name
 * and job title.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages.Old
{
	public class UpdateAccountRequestV2
	{
		[Required]
		public string FirstName { get; set; }
		[Required]
		public string LastName { get; set; }
		public string CompanyName { get; set; }
		public string JobTitle { get; set; }
	}
}
