/*
 * Response bundling a client id with its user, subscription and statistics objects.
 */
using System;

namespace Jalrivan.Entities.Messages
{
	public class ClientInfoResponse
	{
		public Guid ClientId { get; set; }
		public JalrivanUser User { get; set; }
		public SubscriptionInfo Subscription { get; set; }
		public ClientStatisticsReponse Statistics { get; set; }
	}
}
