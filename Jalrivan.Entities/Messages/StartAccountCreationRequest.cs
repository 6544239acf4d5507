/*
 * Request starting account creation with a required email plus an optional client id and secret.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages
{
	public class StartAccountCreationRequest
	{
		[Required]
		public string	Email { get; set; }
		public Guid	ClientId { get; set; }
		public string	ClientSecret { get; set; }
	}
}
