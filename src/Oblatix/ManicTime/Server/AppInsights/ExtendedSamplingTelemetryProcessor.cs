/*
 * Marks chosen telemetry items with a sampling percentage of 100, then passes every item, marked
 * or not, to the next processor. An item is marked only if it supports sampling and either is a
 * trace at or above the minimum severity or has a CategoryName property starting, ignoring case,
 * with a configured prefix.
 */
using System.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    /// <summary>
    /// Null leaves the category check off.
    /// </summary>
    private readonly string[]? _excludedCategories;
    /// <summary>
    /// Null leaves the severity check off.
    /// </summary>
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExtendedSamplingTelemetryProcessor" /> class.
    /// </summary>
    /// <param name="next">Next processor in the telemetry pipeline.</param>
    /// <param name="excludedCategories">Category name prefixes of the telemetry to be excluded from sampling.</param>
    /// <param name="excludedMinSeverityLevel">Minimum severity level of the trace telemetry to be excluded from sampling.</param>
    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        if (telemetry is ISupportSampling supportSamplingTelemetry)
        {
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                supportSamplingTelemetry.SamplingPercentage = 100;
            }
        }

        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel != null)
        {
            if (telemetry is TraceTelemetry traceTelemetry)
            {
                // With a minimum of Warning, Error and Critical traces match while Information
                // does not; a trace with no severity compares false.
                return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
            }
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        // A null or empty prefix list disables the category check.
        if (_excludedCategories != null && _excludedCategories.Any())
        {
            if (telemetry is ISupportProperties withProperties)
            {
                // A missing or blank CategoryName never matches.
                if (withProperties.Properties.TryGetValue("CategoryName", out var categoryName) && !string.IsNullOrWhiteSpace(categoryName))
                {
                    // For example the prefix Sync matches the category sync.Worker.
                    return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        return false;
    }
}
