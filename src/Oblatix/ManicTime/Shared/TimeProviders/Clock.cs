namespace Oblatix.ManicTime.Shared.TimeProviders;

public class Clock(TimeProvider timeProvider)
{
    /// <summary>
    /// The real clock; another TimeProvider can be passed to control time.
    /// </summary>
    public static Clock System { get; } = new(TimeProvider.System);

    /// <summary>The local time now.</summary>
    public DateTime DateTimeNow() => timeProvider.GetLocalNow().DateTime;
}
