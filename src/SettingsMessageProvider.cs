/// <summary>
/// Supplies a fixed message string through GetMessage and holds no state.
/// </summary>
internal class SettingsMessageProvider
{
    public string GetMessage() => "Teenusem";
}
