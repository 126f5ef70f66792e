using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

/// <summary>A settings file in a new temporary folder, listening on a free port of 127.0.0.1.</summary>
internal static class TestSettings
{
    public static GlobalAppSettings Create(object? values = null)
    {
        var dir = Directory.CreateTempSubdirectory("server-tests-").FullName;
        var json = JObject.FromObject(new { server = new { url = "http://127.0.0.1:0" } });
        if (values != null)
            json.Merge(JObject.FromObject(values));
        var file = Path.Combine(dir, "settings.json");
        File.WriteAllText(file, json.ToString());
        return new GlobalAppSettings(file);
    }
}

/// <summary>The program's own container over test settings.</summary>
internal static class TestContainer
{
    public static IServiceProvider Create(GlobalAppSettings settings)
    {
        CipherKeyLoader.LoadKey();
        CipherKeyLoader.LoadIv();
        return Oblatix.ManicTime.Server.AutofacConfiguratorFactory.Create(settings, new Oblatix.ManicTime.Server.ServerStartupArguments()).Configure();
    }
}
