using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Web.Common;
using Web.Filters;
using Web.Models.TeamCity;
using Web.Services;
using Web.Services.TeamCity;
using Web.Utils;

namespace Web.Controllers
{
	[Route("/teamcity/{instanceId}/[action]", Order = 1)]
	[Route("/teamcity/[action]", Order = 2)]
	public partial class TeamCityController : Controller
	{
		public TeamCityController(IConfigurationManager configurationManager, 
			IServerCollectionManager serverCollectionManager) 
		{
			this.configurationManager = configurationManager;
			this.serverCollectionManager = serverCollectionManager;
		}

		[HttpPost]
		public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId, TeamCityConnectionSettingsModel connectionSettingsModel)
		{
			if (!ModelState.IsValid)
			{
				EventLogger.Log("TeamCity.InvalidSettings");
				return View("EditConnectionSettings", connectionSettingsModel);
			}

			TeamCityConnectionSettingsModel fixedSettings = null;
			try
			{
				var serverManager = serverCollectionManager.GetServerManager(instanceId);
				fixedSettings = connectionSettingsModel.Clone();
				fixedSettings.Url = SettingsUtils.EnsureUrlSchema(fixedSettings.Url.Trim().TrimEnd('/'));

				EventLogger.Log("TeamCity.UpdatingSettings", new { credentialsType = fixedSettings.CredentialsType.ToString() });

				var connectionSettings = new TeamCityConnectionSettings { ServerUrl = fixedSettings.Url };
				if (fixedSettings.CredentialsType == CredentialsType.Password)
				{
					connectionSettings.Credentials = new PasswordCredentials
					{
						UserName = fixedSettings.Username,
						Password = new ProtectedString(fixedSettings.Password)
					};
				}

				await serverManager.SetConnectionSettings(connectionSettings);

				return RedirectToAction("EditBuildSettings", "Servers", new {instanceId = serverManager.InstanceId});
			}
			catch (Exception e)
			{
				Log.Warn(e, "Cannot save settings");
				ModelState.Clear();
				
				var message = e.GetBaseException().Message;
				if (message.ToLower().Contains("security error"))
				{
					message += " Make sure that server SSL certificate is trusted on this computer.";
				}
				EventLogger.Log("TeamCity.FailedToUpdateSettings", new { error = message });
				ModelState.AddModelError("ConnectionError", message);

				return View("EditConnectionSettings", fixedSettings);

			}
			
		}
		public IActionResult EditConnectionSettings(Guid instanceId)
		{
			var serverManager = serverCollectionManager.GetServerManager(instanceId);

			EventLogger.Log("TeamCity.EditConnectionSettings");

			var connectionSettings = (TeamCityConnectionSettings)serverManager.GetConnectionSettings();
			var model = new TeamCityConnectionSettingsModel();
			if (connectionSettings != null)
			{
				model.Url = connectionSettings.ServerUrl;
				if (connectionSettings.Credentials != null)
				{
					var passwordCredentials = connectionSettings.Credentials;
					model.CredentialsType = CredentialsType.Password;
					model.Username = passwordCredentials.UserName;
					model.HasPassword = passwordCredentials.Password != null;
				}
				else
				{
					model.CredentialsType = CredentialsType.Anonymous;
				}
			}
			else
			{
				model.CredentialsType = CredentialsType.Password;
			}

			return View(model);
		}

		private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
	}
}
