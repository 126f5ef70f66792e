using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Servers;

/// <summary>The client of changes that the server makes on its own, outside a client's request: they are logged.</summary>
public class AdHocSignalRClient
{
    public static AdHocSignalRClient Instance { get; } = new();

    public void Notify(string change) => ApplicationLog.WriteInfo("Server change: " + change);
}
