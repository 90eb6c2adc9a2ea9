/*
 * Query result holding the notification list, which stays null unless set.
 */
using System.Collections.Generic;

namespace Velnorel.AutoUpdate.ApiClient.Library.Models
{
    public class GetActiveApplicationNotificationsQueryResponse
    {
        public List<ApplicationNotification> Notifications { get; set; }
    }
}
