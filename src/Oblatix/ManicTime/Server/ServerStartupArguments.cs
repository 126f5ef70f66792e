namespace Oblatix.ManicTime.Server;

/// <summary>
/// The start's arguments: "--settings PATH" names the settings file (settings.json in the current
/// folder unless given); "--json-console" writes the console lines as JSON objects.
/// </summary>
public class ServerStartupArguments
{
    public string SettingsFile { get; init; } = Path.GetFullPath("settings.json");

    public bool JsonConsole { get; init; }

    public static ServerStartupArguments Parse(string[] args)
    {
        var index = Array.IndexOf(args, "--settings");
        return new ServerStartupArguments
        {
            SettingsFile = Path.GetFullPath(index >= 0 && index + 1 < args.Length ? args[index + 1] : "settings.json"),
            JsonConsole = args.Contains("--json-console"),
        };
    }
}
