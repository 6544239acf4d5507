/*
 * Handles HTTP DELETE requests on /api/modules by asking the injected server collection manager to
 * remove the given instance, then logging an app event and returning 200 OK.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Web.Services;
using Web.Utils;

namespace Web.Controllers.Api
{
    [Route("/api/modules", Order = 1)]
    [Route("/api/modules/{instanceId}", Order = 2)]
    public partial class ModulesController : Controller
    {
        private readonly IConfigurationManager configurationManager;
        private readonly IServerCollectionManager serverCollectionManager;

        public ModulesController(
            IConfigurationManager configurationManager,
            IServerCollectionManager serverCollectionManager
            )
        {
            this.configurationManager = configurationManager;
            this.serverCollectionManager = serverCollectionManager;
        }

        [HttpDelete]
        public IActionResult Delete(Guid instanceId)
        {
            // instanceId is filled from the {instanceId} segment of the second route when the
            // request path includes one.
            serverCollectionManager.DeleteServer(instanceId);
            // The event is logged and Ok returned whatever DeleteServer did with the id.
            EventLogger.Log("App.RemoveServer", null);
            return Ok();
        }
        /// <summary>
        /// A single static NLog logger, named after this class, shared by every controller
        /// instance.
        /// </summary>
        private static Logger Log = LogManager.GetCurrentClassLogger();
    }
}
