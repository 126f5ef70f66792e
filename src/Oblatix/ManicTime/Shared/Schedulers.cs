using System.Reactive.Concurrency;

namespace Oblatix.ManicTime.Shared;

public static class Schedulers
{
    /// <summary>Runs work on the task pool.</summary>
    public static IScheduler TaskPool => TaskPoolScheduler.Default;
}
