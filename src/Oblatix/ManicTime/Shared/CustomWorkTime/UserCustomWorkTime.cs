namespace Oblatix.ManicTime.Shared.CustomWorkTime;

/// <summary>A user's custom work time, kept in "workTime.customWorkTime".</summary>
public record UserCustomWorkTime(int GlobalUserId);
