/*
 * Command-line sample that lists the active notifications for an application code, version,
 * license and user, printing each as id, title and message, then dismisses one when a fifth
 * argument gives its id. Both client calls are blocked on with .Result, and exit code 1 means too
 * few arguments.
 */
using System;
using System.Collections.Generic;
using Velnorel.AutoUpdate.ApiClient.Library.Models;
using Velnorel.AutoUpdate.ApiClient.Net45;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: Example.exe <applicationCode> <applicationVersionNumber> <licenseUniqueId> <username> [notificationId]");
                return 1;
            }

            var client = new VelnorelAutoUpdateApiClient();
            // The client takes the license before the version, so args[2] is passed ahead of
            // args[1].
            var response = client.GetActiveApplicationNotifications(args[0], args[2], args[1], args[3]).Result;
            // A null Notifications list is read as empty.
            foreach (var notification in response.Notifications ?? new List<ApplicationNotification>())
                Console.WriteLine("{0}: {1} - {2}", notification.NotificationId, notification.Title, notification.Message);

            if (args.Length > 4)
            {
                var dismissed = client.DismissNotification(int.Parse(args[4]), args[2], args[3]).Result;
                Console.WriteLine(dismissed == null
                    ? "Notification " + args[4] + " was not found."
                    : "Dismissed notification " + dismissed.NotificationId + " at " + dismissed.DismissedDateTime);
            }
            return 0;
        }
    }
}
