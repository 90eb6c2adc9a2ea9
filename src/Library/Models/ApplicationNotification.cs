/*
 * One notification in a query result: its id, title and message text.
 */
namespace Velnorel.AutoUpdate.ApiClient.Library.Models
{
    public class ApplicationNotification
    {
        public int NotificationId { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }
}
