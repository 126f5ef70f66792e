using System.Collections.Concurrent;
using System.Diagnostics;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>Adds up the time spent in named tasks; ProfilerController logs the totals.</summary>
public static class Profiler
{
    /// <summary>
    /// For each name, the number of finished scopes and their summed elapsed time.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();

    public static IDisposable NewTask(string name) => new TaskScope(name);

    /// <summary>
    /// The caller's member name is the task name, with the id appended, e.g. "Load(7)".
    /// </summary>
    public static IDisposable Task([System.Runtime.CompilerServices.CallerMemberName] string name = "", string? id = null) =>
        NewTask(id == null ? name : name + "(" + id + ")");

    public static IDisposable TaskWithId(int id, [System.Runtime.CompilerServices.CallerMemberName] string name = "") => Task(name, id.ToString());

    private sealed class TaskScope(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        /// <summary>
        /// A scope counts only once it is disposed; an undisposed scope adds nothing.
        /// </summary>
        public void Dispose() => Totals.AddOrUpdate(name, (1, _stopwatch.Elapsed), (_, t) => (t.Count + 1, t.Total + _stopwatch.Elapsed));
    }
}

public static class ProfilerController
{
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo("Application time: {0}", getAppTime());
        // Largest total first.
        foreach (var (name, (count, total)) in Profiler.Totals.OrderByDescending(a => a.Value.Total))
            ApplicationLog.WriteInfo("Profiler: {0} x{1} {2}", name, count, total);
    }
}
