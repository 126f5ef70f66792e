using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The settings handed to clients; Global is their global part as JSON text.</summary>
public record ClientSettingsRecord(string? Global)
{
    public ClientSettingsDto? DeserializeGlobal() => Global == null ? null : JsonConvert.DeserializeObject<ClientSettingsDto>(Global);
}

public class ClientSettingsDto
{
    public ClientSettingsLicensingDto? Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string? License { get; set; }
}
