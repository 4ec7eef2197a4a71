/*
 * Holds notifications stamped with local time when added. A timer firing every 600000 ms (ten
 * minutes) removes those more than ten minutes old.
 */
using System;
using System.Collections.Generic;

using System.Timers;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;

namespace DRANOTRA.Kernel.Chat.Impl
{
    public class NotificationHandler
    {
        public List<Notification> Notifications
        {
            get { return _notifications; }
            set { _notifications = value; }
        }
        private List<Notification> _notifications;
        private object @lock = new object();
        private Timer cleanupTimer = new Timer(600000);

        public NotificationHandler()
        {
            Notifications = new List<Notification>();

            cleanupTimer.Elapsed += new ElapsedEventHandler(cleanupTimer_Elapsed);
            cleanupTimer.Start();
        }

        public void Add(Notification notification)
        {
            // Add and cleanup lock the list instance itself, not @lock; other code touching
            // Notifications must lock that same instance to coordinate.
            lock(Notifications)
            {
                notification.NotificationTime = DateTime.Now;
                Notifications.Add(notification);
            }
        }

        void cleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped so a slow sweep cannot overlap the next Elapsed. An entry can
            // live almost twenty minutes: one added just after a sweep is 9.99 minutes old at the
            // next sweep, so it stays until the one after.
            cleanupTimer.Stop();
            lock (Notifications)
            {
                Notifications.RemoveAll(n => DateTime.Now.Subtract(n.NotificationTime) > new TimeSpan(0, 0, 10, 0));
            }
            cleanupTimer.Start();

        }
    }
}
