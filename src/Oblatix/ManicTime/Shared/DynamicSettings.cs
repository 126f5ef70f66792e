using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared;

/// <summary>A JSON object of settings whose entries are replaced one by one.</summary>
public class DynamicSettings(string? json)
{
    /// <summary>
    /// Null or empty JSON starts an empty object, and invalid JSON throws.
    /// </summary>
    private readonly JObject _settings = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);

    public DynamicSettings Update(string key, object value)
    {
        // Replaces the whole entry under the key as given. The property names of the value are
        // written in camelCase.
        _settings[key] = JToken.FromObject(value, Newtonsoft.Json.JsonSerializer.Create(new() { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() }));
        return this;
    }

    public string Serialize() => _settings.ToString(Newtonsoft.Json.Formatting.None);
}
