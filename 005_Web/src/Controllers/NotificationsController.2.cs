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
    public partial class NotificationsController : Controller
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        public NotificationsController(INotificationManager notificationManager,
            INotificationFilter notificationFilter)
        {
            if (notificationManager == null)
            {
                throw new ArgumentNullException(nameof(notificationManager));
            }
            if (notificationFilter == null)
            {
                throw new ArgumentNullException(nameof(notificationFilter));
            }
            this.notificationManager = notificationManager;
            this.notificationFilter = notificationFilter;
            this.jsonSerializerSettings = new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Converters = { new StringEnumConverter() { CamelCaseText = true } }
            };
        }

        public async Task<IActionResult> GetNotifications(int sinceRevision)
        {
            var revision = sinceRevision;

            for (int attemp = 0; attemp < 30; attemp++)
            {
                var notificationList = notificationManager.GetNotificationsSinceRevision(revision);

                if (notificationList.Notifications.Any())
                {
                    var notifications =
                        notificationList.Notifications
                            .Select(rn => ConvertToViewModel(rn.Notification))
                            .Where(b => b != null)
                            .ToArray();

                    if (notifications.Any())
                    {
                        var viewModel = new NotificationListViewModel()
                        {
                            Revision = notificationList.Revision,
                            Notifications = notifications
                        };

                        return Json(viewModel, jsonSerializerSettings);
                    }
                    else
                    {
                        revision = notificationList.Revision;
                    }
                }

                await Task.Delay(1000);
            }

            return Json(new NotificationListViewModel() { Revision = revision, Notifications = new NotificaionViewModel[0] }, jsonSerializerSettings); ;
        }

        private NotificaionViewModel ConvertToViewModel(Notification notification)
        {
            return new NotificaionViewModel()
            {
                Icon = notification.Icon,
                Title = notification.Title,
                Message = notification.Message,
            };
        }
    }
}
