namespace Oblatix.ManicTime.Server.LeaveOfAbsence.Leaves;

/// <summary>A user's leave: days off of a leave type.</summary>
public record Leave(int Id, int UserId, int LeaveTypeId, DateOnly From, DateOnly To);
