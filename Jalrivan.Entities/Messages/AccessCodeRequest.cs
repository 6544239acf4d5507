/*
 * Request message carrying an optional expiration period as a nullable TimeSpan.
 */
using System;

namespace Jalrivan.Entities.Messages
{
	public class AccessCodeRequest
	{
		public TimeSpan? Expiration { get; set; }
	}
}
