/*
 * Delivers notifications to the client by long polling. A GET with the last seen revision waits up
 * to about 30 seconds for newer notifications. It returns them as camel-case JSON together with
 * the revision to send on the next request. Each notification is mapped to a view model, with a
 * link and an entity URI added for entity notifications.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using NLog;
using Web.Models.Notifications;
using Web.Services.Notification;

namespace Web.Controllers
{
	[ResponseCache(NoStore = true)]
	[Route("[controller]/[action]")]
	public class NotificationsController : Controller
	{
		private readonly JsonSerializerSettings jsonSerializerSettings;
		private readonly INotificationFilter notificationFilter;
		private readonly INotificationManager notificationManager;

		public NotificationsController(INotificationManager notificationManager,
			INotificationFilter notificationFilter)
		{
			// Both dependencies are required, so a null fails at construction rather than on the
			// first request.
			if (notificationManager == null)
				throw new ArgumentNullException(nameof(notificationManager));
			if (notificationFilter == null)
				throw new ArgumentNullException(nameof(notificationFilter));

			this.notificationManager = notificationManager;
			this.notificationFilter = notificationFilter;
			this.jsonSerializerSettings = new JsonSerializerSettings
			{
				Converters = {new StringEnumConverter {CamelCaseText = true}},
				ContractResolver = new CamelCasePropertyNamesContractResolver()
			};
		}

		[HttpGet]
		public async Task<IActionResult> GetNotifications(int sinceRevision)
		{
			var revision = sinceRevision;
			// Checks up to 30 times, one second apart. An idle call therefore returns after
			// roughly 30 s with no notifications and the last revision reached, which the client
			// passes back on its next request.
			for (var i = 0; i < 30; i++)
			{
				var list = this.notificationManager.GetNotificationsSinceRevision(revision);
				if (list.Notifications.Any())
				{
					var notificationViewModels =
						list.Notifications.Select(rn => ConvertToViewModel(rn.Notification))
							.Where(b => b != null)
							.ToArray();
					if (notificationViewModels.Any())
					{
						// Returns on the first batch that yields view models, carrying the
						// manager's revision for the client's next request.
						return Json(new NotificationListViewModel
						{
							Revision = list.Revision,
							Notifications = notificationViewModels
						}, this.jsonSerializerSettings);
					}
					// Advances past entries that produced no view model, so the next check asks
					// only for newer ones.
					revision = list.Revision;
				}
				await Task.Delay(1000);
			}
			return Json(new NotificationListViewModel
			{
				Revision = revision,
				Notifications = new NotificationViewModel[0]
			}, this.jsonSerializerSettings);
		}

		/// <summary>
		/// Copies the icon, title and message. An EntityNotification also fills WebUrl and
		/// EntityUri, which stay unset for plain notifications.
		/// </summary>
		private NotificationViewModel ConvertToViewModel(Notification notification)
		{
			var model = new NotificationViewModel
			{
				Icon = notification.Icon,
				Title = notification.Title,
				Message = notification.Message
			};
			var entityNotification = notification as EntityNotification;
			if (entityNotification != null)
			{
				model.WebUrl = entityNotification.WebUrl;
				model.EntityUri = entityNotification.EntityUri;
			}
			return model;
		}

		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
	}
}
