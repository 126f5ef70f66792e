/*
 * Builds an error message for a failing timeline, adding the key, owner display name, device name
 * and schema type name when they can be looked up. CreateTimelineErrorMessageAsync asks
 * GetTimelineMetadataAsync, which queries the timeline service and then the user database. If the
 * timeline is missing or either lookup throws, the message falls back to the key and the exception
 * text alone.
 */
namespace Oblatix.ManicTime.Server;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

public class ErrorHelper
{
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;

    public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
    {
        _timelineService = timelineService;
        _userDatabase = userDatabase;
    }

    public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
    {
        var timelineMeta = await GetTimelineMetadataAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        if (timelineMeta == null)
        {
            return $"Error on timeline {timelineKey}. {ex}";
        }
        return $"Error on timeline {timelineMeta.Item1}, {timelineMeta.Item2}, {timelineMeta.Item3}, {timelineMeta.Item4}. {ex}";
    }

    /// <summary>
    /// Returns null instead of throwing, so a failed lookup is logged and the caller still builds a
    /// message for the original exception.
    /// </summary>
    private async Task<Tuple<string, string, string, string>?> GetTimelineMetadataAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timeline is null)
            {
                return null;
            }
            var users = await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false);
            // No matching user gives null and an empty owner name; more than one user makes
            // SingleOrDefault throw, which the catch turns into a null result.
            var owner = users.SingleOrDefault();
            return Tuple.Create(
                timelineKey,
                owner == null ? "" : owner.DisplayName,
                timeline.GetDeviceDisplayName(null),
                timeline.Schema.Type.Name);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            return null;
        }
    }
}
