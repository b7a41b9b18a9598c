/*
 * Describes one strategy-update notification with a new id, a creation time and an unread flag;
 * Message is rebuilt from StrategyName on every read.
 */
using System;

namespace QuaroDor._01_Classes
{
    #region Notification Object
    public class AppNotification
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string StrategyName { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string Message => $"{StrategyName} has been updated.";
        public bool IsRead { get; set; } = false;
    }
    #endregion
}
