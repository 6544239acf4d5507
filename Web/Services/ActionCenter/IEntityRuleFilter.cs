/*
 * Tests a monitored entity against an action rule within a filter context, either as a detailed
 * evaluation result or as a plain yes or no.
 */
using Web.ViewModels;
using Jalrivan.Entities.ActionCenter.V1;

namespace Web.Services.ActionCenter
{
    public interface IEntityRuleFilter
    {
        FilterEvaluationResult EvaluateFilter(MonitorableEntityViewModelBase entity, ActionRuleSettings rule, EntityFilterContext context);
        bool MatchesFilter(MonitorableEntityViewModelBase entity, ActionRuleSettings rule, EntityFilterContext context);
    }
}
