/*
 * Holds the filters that choose which requests get debug logging; RequestMatcher treats a null
 * array as no filter on that field.
 */
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Logging;

public record RequestLoggingSettings(
    bool LogAllDebugRequests, string[]? Addresses, string[]? DeviceNames, string[]? EnvironmentIds, string[]? Paths
)
{
    public static RequestLoggingSettings Default { get; } = new(
        LogAllDebugRequests: false,
        Addresses: null,
        DeviceNames: null,
        EnvironmentIds: null,
        Paths: null
    );

    /// <summary>
    /// Compares the arrays through NullableSequenceEqual, because the record's generated equality
    /// compares array fields by reference only.
    /// </summary>
    public bool AreEqualTo(RequestLoggingSettings other) {
        if (ReferenceEquals(this, other)) {
            return true;
        }

        return LogAllDebugRequests == other.LogAllDebugRequests
            && Addresses.NullableSequenceEqual(other.Addresses)
            && DeviceNames.NullableSequenceEqual(other.DeviceNames)
            && EnvironmentIds.NullableSequenceEqual(other.EnvironmentIds)
            && Paths.NullableSequenceEqual(other.Paths);
    }
}
