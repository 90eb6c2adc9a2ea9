/*
 * Two calls a client offers: listing a license's active notifications for an application code,
 * version and user, and dismissing one notification for a license and user.
 */
using System.Threading.Tasks;
using Velnorel.AutoUpdate.ApiClient.Library.Models;

namespace Velnorel.AutoUpdate.ApiClient.Library
{
    public interface IVelnorelAutoUpdateApiClient
    {
        Task<GetActiveApplicationNotificationsQueryResponse> GetActiveApplicationNotifications(string applicationCode, string licenseUniqueId, string applicationVersionNumber, string username);

        Task<DismissNotificationResponse> DismissNotification(int notificationId, string licenseUniqueId, string username);
    }
}
