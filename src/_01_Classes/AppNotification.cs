using System;

namespace QuaroDor._01_Classes
{
    #region Notification Object
    public class AppNotification
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string StrategyName { get; set; } = string.Empty;
        public DateTime NotificationTime { get; set; } = DateTime.Now;
        public bool IsRead { get; set; } = false;
    }
    #endregion
}
