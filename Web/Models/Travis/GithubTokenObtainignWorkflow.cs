/*
 * A WebTaskWorkflow carrying an instance id, a follow-up action name and a Travis server type;
 * Clone returns what ShalowClone gives for this instance.
 */
using System;
using Jalrivan.Common;
using Jalrivan.Entities.Connector.V1;
using Web.Services;
using Web.Services.Travis;

namespace Web.Models.Travis
{
    public class GithubTokenObtainignWorkflow : WebTaskWorkflow
    {
        public Guid InstanceId { get; set; }

        public string AfterUpdateAction { get; set; }

        public TravisServerType ServerType { get; set; }

        public override IWorkflow Clone()
        {
            return this.ShalowClone();
        }
    }
}
