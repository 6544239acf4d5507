/*
 * Shows and saves the connection settings of one server instance in the same way as the controller
 * above, except that this connector always stores password credentials. Saving requires a
 * password, allows a missing user name, normalizes the URL and stores the settings through the
 * instance's server manager. It then redirects to Home/ServerConnectionUpdated. Any failure
 * becomes a form error on the edit view.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Jalrivan.Entities.Connector.V1;
using Web.Models.Jira;
using Web.Services;
using Web.Utils;

namespace Web.Controllers
{
	/// <summary>
	/// The instance-specific route has Order 1, so it is preferred over the bare action route.
	/// </summary>
	[Route("/jira/{instanceId}/[action]", Order = 1)]
	[Route("/jira/[action]", Order = 2)]
	[ApiExplorerSettingsAttribute(IgnoreApi = true)]

	public class JiraController : Controller
	{
		private readonly IConfigurationManager configurationManager;
		private readonly IServerCollectionManager serverCollectionManager;

		public JiraController(IConfigurationManager configurationManager, IServerCollectionManager serverCollectionManager)
		{
			this.configurationManager = configurationManager;
			this.serverCollectionManager = serverCollectionManager;
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId,
			JiraConnectionSettingsModel connectionSettingsModel)
		{
			if (!this.ModelState.IsValid)
			{
				EventLogger.Log("Jira.InvalidSettings");
				return View("EditConnectionSettings", connectionSettingsModel);
			}

			JiraConnectionSettingsModel fixedSettings = null;
			try
			{
				var serverManager = this.serverCollectionManager.GetServerManager(instanceId);
				fixedSettings = connectionSettingsModel.Clone();
				fixedSettings.Url = SettingsUtils.EnsureUrlSchema(fixedSettings.Url.Trim().TrimEnd('/'));

				EventLogger.Log("Jira.UpdatingSettings", new { CredentialsType = fixedSettings.CredentialsType.ToString() });

				var connectionSettings = new JiraConnectionSettings
				{
					ServerUrl = fixedSettings.Url,
				};
				// The password check runs whatever CredentialsType the form sent, because
				// credentials are always attached here.
				if (string.IsNullOrEmpty(fixedSettings.Password))
				{
					throw new ArgumentException("Password required");
				}

				// A null user name is stored as an empty string, so only the password is
				// mandatory.
				connectionSettings.Credentials = new PasswordCredentials
				{
					UserName = fixedSettings.Username ?? string.Empty,
					Password = new Jalrivan.Entities.Common.V1.ProtectedString(fixedSettings.Password)
				};
				await serverManager.SetConnectionSettings(connectionSettings, false);

				return RedirectToAction("ServerConnectionUpdated", "Home", new { afterUpdateAction = connectionSettingsModel.AfterUpdateAction});
			}
			catch (Exception ex)
			{
				Log.Warn(ex, "Cannot save settings");

				// Binding errors are dropped so only the connection message remains. The message
				// comes from the innermost exception and gets a certificate hint when it mentions
				// a security error.
				ModelState.Clear();
				var message = ex.GetBaseException().Message;
				if (message.ToLower().Contains("security error"))
				{
					message += " Make sure that server SSL certificate is trusted on this computer.";
				}
				EventLogger.Log("Jira.FailedToUpdateSettings", new { message });
				ModelState.AddModelError("ConnectionError", message);
				return View("EditConnectionSettings", fixedSettings);
			}
		}

		public IActionResult EditConnectionSettings(Guid instanceId, string afterUpdateAction)
		{
			var serverManager = this.serverCollectionManager.GetServerManager(instanceId);

			EventLogger.Log("Jira.EditConnectionSettings");

			var connectionSettings = (JiraConnectionSettings) serverManager.GetConnectionSettings();
			var model = new JiraConnectionSettingsModel
			{
				InstanceId = instanceId,
				AfterUpdateAction = afterUpdateAction
			};

			if (connectionSettings != null)
			{
				model.Url = connectionSettings.ServerUrl;
				// Reads the stored credentials back as password credentials and always sets the
				// form to the Password type. Only the presence of a password reaches the view.
				var passwordCredentials = (PasswordCredentials)connectionSettings.Credentials;
				model.CredentialsType = CredentialsType.Password;
				model.Username = passwordCredentials.UserName;
				model.HasPassword = passwordCredentials.Password != null;
			}
			return View(model);
		}

		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
	}
}
