using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves.Queries;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>The days of a leave type that a user has in a year.</summary>
public record AnnualLeave(int Id, int UserId, int Year, int LeaveTypeId, int AnnualLeaveDays, bool Active);

public record AnnualLeaveTypeDays(int LeaveTypeId, int AnnualLeaveDays, bool Active);

public class GetSingleUserAnnualLeaveRequest
{
    public int Year { get; set; }
    public int UserId { get; set; }
    public int[] LeaveTypes { get; set; } = [];
}

public record SingleUserAnnualLeaveResponse(AnnualLeaveTypeDays AnnualLeaveDays);

public class SingleUserAnnualLeave
{
    public int UserId { get; set; }
    public int Year { get; set; }
    public AnnualLeaveTypeDays[] LeaveTypes { get; set; } = [];
}

/// <summary>Annual leaves as documents of the "annualLeaves" collection.</summary>
public class AnnualLeaveDatabase(DocumentDatabase documentDatabase)
{
    private const string Collection = "annualLeaves";

    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => documentDatabase.GetAllAsync<AnnualLeave>(Collection, cancellationToken);

    /// <summary>The user's first annual leave; null when there is none.</summary>
    public async Task<AnnualLeave?> GetAsync(int userId, CancellationToken cancellationToken) =>
        (await GetAsync(AnnualLeaveDatabaseQuery.ByUserId(userId), cancellationToken).ConfigureAwait(false)).FirstOrDefault();

    public async Task<AnnualLeave[]> GetAsync(AnnualLeaveDatabaseQuery query, CancellationToken cancellationToken) =>
        (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(l => l.UserId == query.UserId).ToArray();

    public async Task<AnnualLeave> SaveAsync(AnnualLeave leave, CancellationToken cancellationToken)
    {
        if (leave.Id == 0)
            leave = leave with { Id = await documentDatabase.NextIdAsync(Collection, cancellationToken).ConfigureAwait(false) };
        await documentDatabase.PutAsync(Collection, leave.Id.ToString(), leave, cancellationToken).ConfigureAwait(false);
        return leave;
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken) => documentDatabase.DeleteAsync(Collection, id.ToString(), cancellationToken);
}
