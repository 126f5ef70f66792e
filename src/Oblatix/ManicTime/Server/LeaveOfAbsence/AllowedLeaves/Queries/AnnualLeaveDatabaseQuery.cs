namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves.Queries;

public record AnnualLeaveDatabaseQuery(int UserId)
{
    public static AnnualLeaveDatabaseQuery ByUserId(int userId) => new(userId);
}
