using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>The e-mail reports: a list under "emailReports.reports", each with its recipients' user ids.</summary>
public static class EmailReportGlobalAppSettingsExtensions
{
    public record EmailReport(string Name, int[] RecipientUserIds);

    /// <summary>Takes the user out of every report's recipients, and drops reports left with none.</summary>
    public static void CollectUserEmailReportGarbage(GlobalAppSettingsUpdater updater, int userId, ILogger logger, TimeProvider timeProvider)
    {
        var reports = updater.GetGlobal<EmailReport[]>("emailReports.reports") ?? [];
        var kept = reports.Select(r => r with { RecipientUserIds = r.RecipientUserIds.Where(id => id != userId).ToArray() })
            .Where(r => r.RecipientUserIds.Length > 0)
            .ToArray();
        if (kept.Length != reports.Length || kept.Zip(reports).Any(p => p.First.RecipientUserIds.Length != p.Second.RecipientUserIds.Length))
        {
            updater.SetGlobal("emailReports.reports", kept);
            logger.LogInformation("E-mail report data of user {UserId} removed at {Time}.", userId, timeProvider.GetUtcNow());
        }
    }
}
