/*
 * Shows and saves the connection settings of one server instance, found by instanceId. The GET
 * action fills the form model from the stored settings. The POST action validates the input,
 * normalizes the URL, builds settings with optional user name and password credentials, and stores
 * them through the instance's server manager. It then redirects to Home/ServerConnectionUpdated
 * with the original afterUpdateAction. Any failure during the save becomes a form error on the
 * same view.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Jalrivan.Entities.Connector.V1;
using Web.Models.Jenkins;
using Web.Services;
using Web.Utils;
using System.Linq;

namespace Web.Controllers
{
	/// <summary>
	/// The route with the instance segment has the lower Order, so it is preferred. The second form
	/// takes instanceId from the query string or posted form instead.
	/// </summary>
	[Route("/jenkins/{instanceId}/[action]", Order = 1)]
	[Route("/jenkins/[action]", Order = 2)]
	[ApiExplorerSettings(IgnoreApi = true)]
	public class JenkinsController : Controller
	{
		private readonly IConfigurationManager configurationManager;
		private readonly IServerCollectionManager serverCollectionManager;

		public JenkinsController(IConfigurationManager configurationManager, IServerCollectionManager serverCollectionManager)
		{
			this.configurationManager = configurationManager;
			this.serverCollectionManager = serverCollectionManager;
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId,
			JenkinsConnectionSettingsModel connectionSettingsModel)
		{
			if (!this.ModelState.IsValid)
			{
				EventLogger.Log("Jenkins.InvalidSettings");
				return View("EditConnectionSettings", connectionSettingsModel);
			}

			// Declared outside the try so the catch can redisplay the normalized copy rather than
			// the raw input.
			JenkinsConnectionSettingsModel fixedSettings = null;
			try
			{
				var serverManager = this.serverCollectionManager.GetServerManager(instanceId);
				fixedSettings = connectionSettingsModel.Clone();
				// Trailing slashes are removed before the schema check; for example, " host/ci/ "
				// becomes "host/ci" and is then passed to EnsureUrlSchema.
				fixedSettings.Url = SettingsUtils.EnsureUrlSchema(fixedSettings.Url.Trim().TrimEnd('/'));

				EventLogger.Log("Jenkins.UpdatingSettings", new { CredentialsType = fixedSettings.CredentialsType.ToString() });

				var connectionSettings = new JenkinsConnectionSettings()
				{
					ServerUrl = fixedSettings.Url,
				};
				// Credentials are attached only for the Password type; any other type saves the
				// URL alone. A missing user name or password throws, and the catch below shows it
				// as a form error.
				if (fixedSettings.CredentialsType == CredentialsType.Password)
				{
					if (string.IsNullOrEmpty(fixedSettings.Username))
					{
						throw new ArgumentException("User name required");
					}

					if (string.IsNullOrEmpty(fixedSettings.Password))
					{
						throw new ArgumentException("Password required");
					}

					connectionSettings.Credentials = new PasswordCredentials
					{
						UserName = fixedSettings.Username,
						Password = new Jalrivan.Entities.Common.V1.ProtectedString(fixedSettings.Password)
					};
				}
				// Awaited inside the try, so a failed connection or save also lands in the catch.
				await serverManager.SetConnectionSettings(connectionSettings, false);

				return RedirectToAction("ServerConnectionUpdated", "Home",
					new { afterUpdateAction = connectionSettingsModel.AfterUpdateAction });
			}
			catch (Exception ex)
			{
				Log.Warn(ex, "Cannot save settings");

				// Clears binding errors so the only message shown is the one added below.
				ModelState.Clear();
				// Uses the innermost exception's message. Text containing "security error", in any
				// case, gets a hint about trusting the server certificate appended.
				var message = ex.GetBaseException().Message;
				if (message.ToLower().Contains("security error"))
				{
					message += " Make sure that server SSL certificate is trusted on this computer.";
				}
				EventLogger.Log("Jenkins.FailedToUpdateSettings", new { message });
				ModelState.AddModelError("ConnectionError", message);
				return View("EditConnectionSettings", fixedSettings);
			}
		}

		/// <summary>
		/// Leaves the connection fields empty when nothing is stored yet. The cast expects the
		/// stored settings to be of this controller's settings type.
		/// </summary>
		public IActionResult EditConnectionSettings(Guid instanceId, string afterUpdateAction)
		{
			var serverManager = this.serverCollectionManager.GetServerManager(instanceId);

			EventLogger.Log("Jenkins.EditConnectionSettings");

			var connectionSettings = (JenkinsConnectionSettings)serverManager.GetConnectionSettings();
			var model = new JenkinsConnectionSettingsModel
			{
				InstanceId = instanceId,
				AfterUpdateAction = afterUpdateAction,
			};

			if (connectionSettings != null)
			{
				model.Url = connectionSettings.ServerUrl;
				if (connectionSettings.Credentials != null)
				{
					var passwordCredentials = connectionSettings.Credentials;
					model.CredentialsType = CredentialsType.Password;
					model.Username = passwordCredentials.UserName;
					// The view learns only whether a password exists, not the password itself.
					model.HasPassword = passwordCredentials.Password != null;
				}
				else
				{
					model.CredentialsType = CredentialsType.Anonymous;
				}
			}
			return View(model);
		}

		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
	}
}
