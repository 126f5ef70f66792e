using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves.Queries;
using Oblatix.ManicTime.Server.LeaveOfAbsence.Leaves;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>A leave type; the annual one is what new users may get days of.</summary>
public record LeaveType(int Id, string Name, bool IsAnnual);

/// <summary>Leave types as documents of the "leaveTypes" collection.</summary>
public class LeaveTypeDatabase(DocumentDatabase documentDatabase)
{
    private const string Collection = "leaveTypes";

    public async Task<LeaveType?> GetAnnualAsync() =>
        (await documentDatabase.GetAllAsync<LeaveType>(Collection).ConfigureAwait(false)).FirstOrDefault(t => t.IsAnnual);

    /// <summary>Deletes every leave type of the tenant.</summary>
    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        foreach (var leaveType in await documentDatabase.GetAllAsync<LeaveType>(Collection, cancellationToken).ConfigureAwait(false))
            await documentDatabase.DeleteAsync(Collection, leaveType.Id.ToString(), cancellationToken).ConfigureAwait(false);
    }
}


/// <summary>Leaves (the "leaves" collection) and the users' annual leave days.</summary>
public class LeaveService(DocumentDatabase documentDatabase, AnnualLeaveDatabase annualLeaveDatabase)
{
    private const string Collection = "leaves";

    /// <summary>Gives the new user the annual leave days that the team member has.</summary>
    public async Task AddToTeamAsync(int teamMemberUserId, int newUserId, CancellationToken cancellationToken)
    {
        foreach (var leave in await annualLeaveDatabase.GetAsync(AnnualLeaveDatabaseQuery.ByUserId(teamMemberUserId), cancellationToken).ConfigureAwait(false))
            await annualLeaveDatabase.SaveAsync(leave with { Id = 0, UserId = newUserId }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The user's annual leave days of the first asked leave type and year; zero days, inactive, when none are set.</summary>
    public async Task<SingleUserAnnualLeaveResponse> GetSingleUserAnnualLeaveAsync(GetSingleUserAnnualLeaveRequest request, UserConnectionContextScope scope, CancellationToken cancellationToken)
    {
        var leaveTypeId = request.LeaveTypes[0];
        var leave = (await annualLeaveDatabase.GetAsync(AnnualLeaveDatabaseQuery.ByUserId(request.UserId), cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(l => l.Year == request.Year && l.LeaveTypeId == leaveTypeId);
        return new SingleUserAnnualLeaveResponse(new AnnualLeaveTypeDays(leaveTypeId, leave?.AnnualLeaveDays ?? 0, leave?.Active ?? false));
    }

    public async Task UpdateSingleUserAnnualLeaveAsync(SingleUserAnnualLeave annualLeave, UserConnectionContextScope scope, CancellationToken cancellationToken)
    {
        var existing = await annualLeaveDatabase.GetAsync(AnnualLeaveDatabaseQuery.ByUserId(annualLeave.UserId), cancellationToken).ConfigureAwait(false);
        foreach (var days in annualLeave.LeaveTypes)
        {
            var id = existing.FirstOrDefault(l => l.Year == annualLeave.Year && l.LeaveTypeId == days.LeaveTypeId)?.Id ?? 0;
            await annualLeaveDatabase.SaveAsync(new AnnualLeave(id, annualLeave.UserId, annualLeave.Year, days.LeaveTypeId, days.AnnualLeaveDays, days.Active), cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        foreach (var leave in await documentDatabase.GetAllAsync<Leave>(Collection, cancellationToken).ConfigureAwait(false))
        {
            if (leave.UserId == userId)
                await documentDatabase.DeleteAsync(Collection, leave.Id.ToString(), cancellationToken).ConfigureAwait(false);
        }
    }
}
