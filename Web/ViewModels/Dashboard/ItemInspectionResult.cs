/*
 * Plain data describing one dashboard item's inspection outcome: its identity, type, severity,
 * status text and action link, plus the rule evaluations, each with a rule name, a match flag and
 * a reason.
 */
using System;
using System.Collections.Generic;
using Jalrivan.Entities;
using Jalrivan.Entities.Monitoring.V2;

namespace Web.ViewModels.Dashboard
{
    public class ItemInspectionResult
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public MonitorableEntityType Type { get; set; }
        public Severity Severity { get; set; }
        public DateTime LastChange { get; set; }
        public string Status { get; set; }
        public string Details { get; set; }
        public string ActionUrl { get; set; }
        public bool IsVisible { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add evaluations without a null check.
        /// </summary>
        public List<RuleEvaluationResult> Evaluations { get; set; } = new List<RuleEvaluationResult>();
    }

    public class RuleEvaluationResult
    {
        public string RuleName { get; set; }
        public bool Matched { get; set; }
        public string Reason { get; set; }
    }
}
