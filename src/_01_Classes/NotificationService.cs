/*
 * Keeps this session's notifications in memory in an observable list for binding, with the newest
 * at index 0. Adding one raises NotificationAdded and then NotificationsChanged. Marking read
 * raises NotificationsChanged only when some notification actually changed state, and UnreadCount
 * is recounted on each read.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace QuaroDor._01_Classes;

/// <summary>
/// The strategy notifications of this session, newest first, and how many are unread.
/// </summary>
public class NotificationService
{
    public ObservableCollection<AppNotification> Notifications { get; } = new();

    public int UnreadCount => Notifications.Count(n => !n.IsRead);

    public event EventHandler<AppNotification>? NotificationAdded;

    public event EventHandler? NotificationsChanged;

    public void AddNotification(string strategyName)
    {
        var notification = new AppNotification { StrategyName = strategyName };
        // Inserting at index 0 keeps the newest first.
        Notifications.Insert(0, notification);
        NotificationAdded?.Invoke(this, notification);
        NotificationsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void MarkStrategyAsRead(string strategyName)
    {
        // ToList takes a snapshot of the matches before any of them is changed.
        var unread = Notifications.Where(n => !n.IsRead && n.StrategyName == strategyName).ToList();
        unread.ForEach(n => n.IsRead = true);
        // No event is raised when nothing was unread.
        if (unread.Count > 0)
            NotificationsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Marks one notification read; false when it was read already.
    /// </summary>
    public bool MarkAsRead(AppNotification notification)
    {
        if (notification.IsRead)
            return false;
        notification.IsRead = true;
        NotificationsChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
