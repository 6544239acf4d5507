using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Web.Common;
using Web.Filters;
using Web.Models.Tfs;
using Web.Services;
using Web.Services.Tfs;
using Web.Utils;

namespace Web.Controllers
{
	[Route("/tfs/{instanceId}/[action]", Order = 1)]
	[Route("/tfs/[action]", Order = 2)]
	public partial class TfsController : Controller
	{
		public TfsController(
			IConfigurationManager configurationManager, 
			IWorkflowManager workflowManager,
			IServerCollectionManager serverCollectionManager,
			ITfsServersDiscoverer tfsServersDiscoverer,
			IHttpClientFactory httpClientFactory)
		{
			this.configurationManager = configurationManager;
			this.workflowManager = workflowManager;
			this.serverCollectionManager = serverCollectionManager;
			this.tfsServersDiscoverer = tfsServersDiscoverer;
			this.httpClientFactory = httpClientFactory;
		}

		[HttpPost]
		public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId, TfsConnectionSettingsModel connectionSettingsModel)
		{
			if (!ModelState.IsValid)
			{
				EventLogger.Log("Tfs.InvalidSettings");

				connectionSettingsModel.UrlOptions = GetUrlOptions();
				return View("EditConnectionSettings", connectionSettingsModel);
			}
			
			TfsConnectionSettingsModel fixedSettings = null;
			try
			{
				var serverManager = serverCollectionManager.GetServerManager(instanceId);
				fixedSettings = await GetFixedSettings(connectionSettingsModel);

				EventLogger.Log("Tfs.UpdatingSettings", new { credentialsType = fixedSettings.CredentialsType?.ToString(), autoDetectSettings = connectionSettingsModel.AutoDetectSettings });

				var connectionSettings = new TfsConnectionSettings();

				connectionSettings.CollectionUrl = fixedSettings.Url;

				if (fixedSettings.CredentialsType == CredentialsType.WindowsIntegrated)
				{
					connectionSettings.Credentials = new WindowsIntergratedCredentials();
				}
				else if (fixedSettings.CredentialsType == CredentialsType.Password)
				{
					if (string.IsNullOrEmpty(fixedSettings.Username))
					{
						throw new InvalidOperationException("Username required");
					}

					if (string.IsNullOrEmpty(fixedSettings.Password))
					{
						throw new InvalidOperationException("Password required");
					}
					
					connectionSettings.Credentials = new PasswordCredentials
					{
						UserName = fixedSettings.Username,
						Password = new ProtectedString(fixedSettings.Password)
					};
				}
				else
				{
					throw new InvalidOperationException("Choose authentication type");
				}

				await serverManager.SetConnectionSettings(connectionSettings);

				return RedirectToAction("EditBuildSettings", "Servers", new {instanceId = serverManager.InstanceId});
			}
			catch (Exception e)
			{
				Log.Warn(e, "Cannot save settings");
				ModelState.Clear();

				var message = e.GetBaseException().Message;
				if (message.Contains("404") || message.ToLower().Contains("not found"))
				{
					message += " Make sure that you provide a TFS project collection url. It usually ends with '/DefaultCollection'";
				}

				if (message.ToLower().Contains("security error"))
				{
					message += " Make sure that server SSL certificate is trusted on this computer.";
				}

				EventLogger.Log("Tfs.FailedToUpdateSettings", new { error = message });

				ModelState.AddModelError("ConnectionError", message);

				var model = fixedSettings ?? connectionSettingsModel;

				// tfs server is configured for password auth
				if (e is AuthenticationException && model != null && model.AutoDetectSettings)
				{
					model.AutoDetectSettings = false;
					model.CredentialsType = CredentialsType.Password;
				}
				return View("EditConnectionSettings", model);
			}
		}

		public IActionResult EditConnectionSettings(Guid instanceId)
		{
			var serverManager = serverCollectionManager.GetServerManager(instanceId);

			EventLogger.Log("Tfs.EditConnectionSettings");

			var connectionSettings = (TfsConnectionSettings)serverManager.GetConnectionSettings();
			var model = new TfsConnectionSettingsModel();
			if (connectionSettings != null)
			{
				model.Url = connectionSettings.CollectionUrl;
				if (connectionSettings.Credentials is WindowsIntergratedCredentials)
				{
					model.CredentialsType = CredentialsType.WindowsIntegrated;
				}
				else if (connectionSettings.Credentials is PasswordCredentials)
				{
					var passwordCredentials = (PasswordCredentials)connectionSettings.Credentials;
					model.CredentialsType = CredentialsType.Password;
					model.Username = passwordCredentials.UserName;
					model.HasPassword = passwordCredentials.Password != null;
				}
			}

			model.UrlOptions = GetUrlOptions();
			if (model.UrlOptions.Length == 1 && string.IsNullOrEmpty(model.Url))
			{
				model.Url = model.UrlOptions.First();
			}
			
			return View(model);
		}

		private async Task<TfsConnectionSettingsModel> GetFixedSettings(TfsConnectionSettingsModel connectionSettingsModel)
		{
			var fixedSettings = connectionSettingsModel.Clone();
			
			var urlBuilder = new UriBuilder(SettingsUtils.EnsureUrlSchema(fixedSettings.Url));
			if (fixedSettings.AutoDetectSettings)
			{
				fixedSettings.CredentialsType = CredentialsType.WindowsIntegrated;
			}

			var connectionResult = await TryEstablishConnection(urlBuilder.ToString());
			if (connectionResult.IsSuccessfull)
			{
				fixedSettings.Url = urlBuilder.ToString();
			}
			else
			{
				string message = $"Cannot connect: {connectionResult.Exception?.GetBaseException().Message} ";

				throw new ConnectionException(message);
			}
			
			return fixedSettings;
		}
		
		private async Task<ConnectionResult> TryEstablishConnection(string url)
		{
			try
			{
				Log.Debug("Checking connection to '{0}'", url);

				var handler = httpClientFactory.CreateHandler();
				handler.UseDefaultCredentials = true;
				var client = httpClientFactory.CreateClient(handler);
				
				var response = await client.GetAsync(url);
				
				Log.Debug("Received {0} status code", response.StatusCode);
				if (response.StatusCode == HttpStatusCode.Forbidden ||
					response.StatusCode == HttpStatusCode.Unauthorized)
				{
					return new ConnectionResult{ IsSuccessfull = true };
				}

				response.EnsureSuccessStatusCode();
			}
			catch (Exception e)
			{
				Log.Warn(e, "Got connection exception for '{0}'", url);

				return new ConnectionResult{IsSuccessfull = false, Exception = e};
			}
			return new ConnectionResult { IsSuccessfull = true };
		}

		private string[] GetUrlOptions()
		{
			try
			{
				return tfsServersDiscoverer.GetKnownTfsCollectionUrls()
					.Select(u => u.ToString()).ToArray();
			}
			catch (Exception e)
			{
				Log.Warn(e,"Cannot discover tfs servers");
				return new string[0];
			}
	        
			
		}

		private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

		private class ConnectionResult
		{
			public bool IsSuccessfull { get; set; }
			
			public Exception Exception { get; set; }
		}
	}
	
}
