/*
 * Sampling options read through IOptions; without a Percentage from 0 to 100 the setup installs no
 * sampling.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights;

public class AppInsightsSamplingSettings
{
    public double? Percentage { get; set; }
    public string[]? ExcludedTypes { get; set; }
    public string[]? ExcludedCategories { get; set; }
    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
