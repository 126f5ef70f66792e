using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

[Route("ui-api/myTimelines")]
[Authorize]
public class MyTimelinesController(MyTimelinesControllerService myTimelinesControllerService) : Controller
{
    [HttpPost("merge")]
    public Task Merge(string timelineKey, CancellationToken cancellationToken) =>
        myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken);
}
