/*
 * Exposes collaboration operations as POST endpoints: starting, stopping and resuming an activity
 * on a target entity, and creating, updating and deleting comments on it. Every action runs the
 * same steps in order: check the bound model state, turn the incoming URI string into an
 * EntityUri, then await the matching ICollaborationManager call. Activity actions bind plain
 * parameters, while comment actions read a JSON body. Only CreateComment returns data; the other
 * actions answer 200 with no body once the manager call completes.
 */
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Microsoft.AspNetCore.Mvc;
using NLog;
using System;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Uri.V1;
using Jalrivan.Service.Common;
using Web.Models.Servers;
using Web.Models.Services;
using Web.Services;
using Web.Services.ActionCenter;

namespace Web.Controllers.Api
{
  /// <summary>
  /// [action] is replaced by the method name, so each endpoint's path is its method name, e.g.
  /// /api/Collaboration/StartActivity.
  /// </summary>
  [Route("/api/[controller]/[action]")]
  public class CollaborationController : Controller
  {
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private readonly IConfigurationManager configurationManager;
    private readonly ICollaborationManager collaborationManager;
    /// <summary>
    /// One-day lifetime passed to the manager on both start and resume; StopActivity passes no
    /// lifetime.
    /// </summary>
    public static readonly TimeSpan ActivityExpiration = TimeSpan.FromDays(1);

    public CollaborationController(IConfigurationManager configurationManager, ICollaborationManager collaborationManager)
    {
      this.configurationManager = configurationManager;
      this.collaborationManager = collaborationManager;
    }
    
    [HttpPost]
    public async Task<IActionResult> StartActivity(string targetUri, ActivityType activityType)
    {
      ValidationUtils.EnsureValidModelState(ModelState);
      var parsedUri = EntityUri.Create(targetUri);

      // No activity id is returned, so a caller of StopActivity or ResumeActivity must already
      // hold the Guid.
      await collaborationManager.StartActivity(parsedUri, activityType, ActivityExpiration);
      return Ok();
    }

    [HttpPost]
    public async Task<IActionResult> StopActivity(string targetUri, Guid activityId)
    {
      ValidationUtils.EnsureValidModelState(ModelState);
      var parsedUri = EntityUri.Create(targetUri);

      await collaborationManager.StopActivity(parsedUri, activityId);
      return Ok();
    }
    
    [HttpPost]
    public async Task<IActionResult> ResumeActivity(string targetUri, Guid activityId)
    {
      ValidationUtils.EnsureValidModelState(ModelState);
      var parsedUri = EntityUri.Create(targetUri);

      await collaborationManager.ResumeActivity(parsedUri, activityId, ActivityExpiration);
      return Ok();
    }
    
    [HttpPost]
    public async Task<ActionResult<Comment>> CreateComment([FromBody] CommentCreateRequest request)
    {
      ValidationUtils.EnsureValidModelState(ModelState);
      var parsedUri = EntityUri.Create(request.EntityUri);
      
      // The ActivityId from the body is passed along with the message, and the manager's returned
      // comment is sent back as JSON.
      var newComment = await collaborationManager.CreateComment(parsedUri, request.Message, request.ActivityId);
      return Json(newComment);
    }
    
    [HttpPost]
    public async Task<IActionResult> UpdateComment([FromBody] CommentUpdateRequest request)
    {
      ValidationUtils.EnsureValidModelState(ModelState);
      var entityUri = EntityUri.Create(request.EntityUri);

      await collaborationManager.UpdateComment(entityUri, request.CommentId, request.Message);
      return Ok();
    }

    [HttpPost]
    public async Task<IActionResult> DeleteComment([FromBody] CommentDeleteRequest request)
    {
      ValidationUtils.EnsureValidModelState(ModelState);
      var entityUri = EntityUri.Create(request.EntityUri);

      await collaborationManager.DeleteComment(entityUri, request.CommentId);
      return Ok();
    }
  }
}
