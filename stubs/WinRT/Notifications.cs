// Stand-in for the Windows Runtime notification listener (Windows.UI.Notifications.Management and
// the types it hands out), referenced by Ponte off Windows only.
using System;
using System.Collections.Generic;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        TResult GetResults();
        void Close();
    }
}

namespace Windows.ApplicationModel
{
    public sealed class AppDisplayInfo { public string DisplayName { get; internal set; } }
    public sealed class AppInfo { public AppDisplayInfo DisplayInfo { get; internal set; } }
}

namespace Windows.UI.Notifications
{
    [Flags] public enum NotificationKinds : uint { Unknown = 0, Toast = 1 }

    public sealed class AdaptiveNotificationText { public string Text { get; internal set; } }

    public sealed class NotificationBinding
    {
        public IReadOnlyList<AdaptiveNotificationText> GetTextElements() { throw new NotImplementedException(); }
    }

    public sealed class NotificationVisual
    {
        public NotificationBinding GetBinding(string templateName) { throw new NotImplementedException(); }
    }

    public sealed class Notification { public NotificationVisual Visual { get; internal set; } }

    public sealed class UserNotification
    {
        public uint Id { get; internal set; }
        public DateTimeOffset CreationTime { get; internal set; }
        public Windows.ApplicationModel.AppInfo AppInfo { get; internal set; }
        public Notification Notification { get; internal set; }
    }
}

namespace Windows.UI.Notifications.Management
{
    public enum UserNotificationListenerAccessStatus { Unspecified = 0, Allowed = 1, Denied = 2 }

    public sealed class UserNotificationListener
    {
        public static UserNotificationListener Current { get { throw new NotImplementedException(); } }
        public UserNotificationListenerAccessStatus GetAccessStatus() { throw new NotImplementedException(); }
        public Windows.Foundation.IAsyncOperation<UserNotificationListenerAccessStatus> RequestAccessAsync() { throw new NotImplementedException(); }
        public Windows.Foundation.IAsyncOperation<IReadOnlyList<UserNotification>> GetNotificationsAsync(NotificationKinds kinds) { throw new NotImplementedException(); }
    }
}
