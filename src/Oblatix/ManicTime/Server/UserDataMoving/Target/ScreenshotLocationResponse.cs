/*
 * Holds a single settable Location string.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class ScreenshotLocationResponse
    {
        public string Location { get; set; }
    }
}
