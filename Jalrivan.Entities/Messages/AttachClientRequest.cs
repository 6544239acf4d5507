/*
 * Request pairing a client id with its secret, and validation requires the secret.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages
{
	public class AttachClientRequest
	{
		public Guid ClientId { get; set; }
		
		[Required]
		public string ClientSecret { get; set; }
	}
}
