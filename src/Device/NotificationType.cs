/*
 * Defines three severity levels and a callback that passes a severity with message text.
 */
namespace Device
{
    public delegate void NotificationHandler(NotificationType notificationType, string notification);
    public enum NotificationType
    {
        MSG_TYPE_INFORMATION = 0,
        MSG_TYPE_WARNING,
        MSG_TYPE_ALARM
    }
}
