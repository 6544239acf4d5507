/*
 * Request naming a client by id and secret, with no validation attributes.
 */
using System;

namespace Jalrivan.Entities.Messages
{
	public class DetachClientFromUserRequest
	{
		public Guid ClientId { get; set; }
		public string ClientSecret { get; set; }
	}
}
