// Stand-in for the Windows Runtime notification listener (Windows.UI.Notifications.Management and
// the types it hands out), referenced by Ponte off Windows only. The notification center is the
// folder named by the environment variable PONTE_TOASTS: each *.json file there is one toast,
// {"app": "ChatGPT", "texts": ["title", "line", …], "time": "2025-01-01T12:00:00Z"} (time left out:
// the file's write time), with an id from its file name; deleting the file dismisses it. The
// listener's access is the file "access" there: RequestAccessAsync writes "Allowed" into it when it is
// missing (the user's yes to Windows' prompt); "Denied" in it refuses, removing it revokes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        TResult GetResults();
        void Close();
    }

    // Runs its work on the thread pool, away from the caller, as WinRT operations do.
    sealed class Operation<TResult> : IAsyncOperation<TResult>
    {
        readonly Task<TResult> task;
        internal Operation(Func<TResult> work) { task = Task.Run(work); }
        public AsyncStatus Status { get { return !task.IsCompleted ? AsyncStatus.Started : task.IsFaulted ? AsyncStatus.Error : task.IsCanceled ? AsyncStatus.Canceled : AsyncStatus.Completed; } }
        public TResult GetResults()
        {
            if (!task.IsCompleted) throw new InvalidOperationException("A method was called at an unexpected time.");
            return task.GetAwaiter().GetResult();
        }
        public void Close() { }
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
        internal AdaptiveNotificationText[] Texts;
        public IReadOnlyList<AdaptiveNotificationText> GetTextElements() { return Texts; }
    }

    public sealed class NotificationVisual
    {
        internal NotificationBinding Generic;
        public NotificationBinding GetBinding(string templateName) { return templateName == "ToastGeneric" ? Generic : null; }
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
        sealed class Toast { public string app { get; set; } public string time { get; set; } public string[] texts { get; set; } }

        public static UserNotificationListener Current { get; } = new UserNotificationListener();

        static string Folder { get { return Environment.GetEnvironmentVariable("PONTE_TOASTS"); } }

        public UserNotificationListenerAccessStatus GetAccessStatus()
        {
            // Without the folder there is no notification center to listen to.
            if (string.IsNullOrEmpty(Folder)) return UserNotificationListenerAccessStatus.Denied;
            string access = Path.Combine(Folder, "access");
            return File.Exists(access) ? (UserNotificationListenerAccessStatus)Enum.Parse(typeof(UserNotificationListenerAccessStatus), File.ReadAllText(access).Trim(), true) : UserNotificationListenerAccessStatus.Unspecified;
        }

        public Windows.Foundation.IAsyncOperation<UserNotificationListenerAccessStatus> RequestAccessAsync()
        {
            return new Windows.Foundation.Operation<UserNotificationListenerAccessStatus>(() =>
            {
                // Windows asks once; an answer already given stands.
                var status = GetAccessStatus();
                if (status != UserNotificationListenerAccessStatus.Unspecified) return status;
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, "access"), "Allowed");
                return UserNotificationListenerAccessStatus.Allowed;
            });
        }

        public Windows.Foundation.IAsyncOperation<IReadOnlyList<UserNotification>> GetNotificationsAsync(NotificationKinds kinds)
        {
            return new Windows.Foundation.Operation<IReadOnlyList<UserNotification>>(() =>
            {
                if (GetAccessStatus() != UserNotificationListenerAccessStatus.Allowed) throw new UnauthorizedAccessException("Access is denied.");
                if ((kinds & NotificationKinds.Toast) == 0) return new UserNotification[0];
                return Directory.GetFiles(Folder, "*.json").Select(Read).ToArray();
            });
        }

        static UserNotification Read(string path)
        {
            var toast = new JavaScriptSerializer().Deserialize<Toast>(File.ReadAllText(path));
            uint id = 0;
            foreach (char c in Path.GetFileName(path)) id = id * 31 + c;
            var texts = (toast.texts ?? new string[0]).Select(text => new AdaptiveNotificationText { Text = text }).ToArray();
            return new UserNotification
            {
                Id = id,
                CreationTime = toast.time != null ? DateTimeOffset.Parse(toast.time, CultureInfo.InvariantCulture) : new DateTimeOffset(File.GetLastWriteTimeUtc(path)),
                AppInfo = new Windows.ApplicationModel.AppInfo { DisplayInfo = new Windows.ApplicationModel.AppDisplayInfo { DisplayName = toast.app } },
                Notification = new Notification { Visual = new NotificationVisual { Generic = new NotificationBinding { Texts = texts } } }
            };
        }
    }
}
