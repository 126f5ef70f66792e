using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>A notification for a user.</summary>
public record Notification(string Id, int UserId, string Text);

/// <summary>Notifications as documents of the "notifications" collection.</summary>
public class NotificationService(DocumentDatabase documentDatabase)
{
    private const string Collection = "notifications";

    public async Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        foreach (var notification in await documentDatabase.GetAllAsync<Notification>(Collection, cancellationToken).ConfigureAwait(false))
        {
            if (notification.UserId == userId)
                await documentDatabase.DeleteAsync(Collection, notification.Id, cancellationToken).ConfigureAwait(false);
        }
    }
}
