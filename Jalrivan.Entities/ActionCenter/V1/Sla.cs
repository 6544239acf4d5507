/*
 * Holds two nullable time spans, for start of work and for resolution; either may be null when
 * unset.
 */
using System;
using Jalrivan.Entities.Common.V1;
using Newtonsoft.Json;

namespace Jalrivan.Entities.ActionCenter.V1;

/// <summary>
/// https://en.wikipedia.org/wiki/Service-level_agreement
/// </summary>
public class Sla
{
    public TimeSpan? StartOfWork { get; set; }
    public TimeSpan? Resolution { get; set; }
}
