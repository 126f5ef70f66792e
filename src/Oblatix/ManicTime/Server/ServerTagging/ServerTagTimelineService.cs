using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>A user's server tag timeline: the user's timeline of the server tag schema.</summary>
public class ServerTagTimelineService(ITimelineService timelineService)
{
    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(t => t.OwnerId == ownerId && t.SchemaName == ChangeLogSchemas.ServerTag.Type.Name);
}
