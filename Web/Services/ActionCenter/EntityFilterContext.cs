/*
 * Carries the clock that filters use to turn activity windows into cutoffs.
 */
using Microsoft.AspNetCore.Authentication;

namespace Web.Services.ActionCenter;

public record EntityFilterContext(ISystemClock Clock);
