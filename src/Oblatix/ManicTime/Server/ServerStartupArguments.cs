namespace Oblatix.ManicTime.Server;

/// <summary>The start's arguments: "--settings PATH" names the settings file (settings.json in the current folder unless given).</summary>
public class ServerStartupArguments
{
    public string SettingsFile { get; init; } = Path.GetFullPath("settings.json");

    public static ServerStartupArguments Parse(string[] args)
    {
        var index = Array.IndexOf(args, "--settings");
        return index >= 0 && index + 1 < args.Length
            ? new ServerStartupArguments { SettingsFile = Path.GetFullPath(args[index + 1]) }
            : new ServerStartupArguments();
    }
}
