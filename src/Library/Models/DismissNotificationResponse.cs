/*
 * Result of a dismissal: which notification it was and when.
 */
using System;

namespace Velnorel.AutoUpdate.ApiClient.Library.Models
{
    public class DismissNotificationResponse
    {
        public int NotificationId { get; set; }
        public DateTime DismissedDateTime { get; set; }
    }
}
