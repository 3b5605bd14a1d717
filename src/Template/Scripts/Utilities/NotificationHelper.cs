using UnityEngine;

namespace Template.Scripts.Utilities
{
    /// <summary>
    /// Tells the operator about a problem they can act on. The project has no notification window,
    /// so the notice goes to the log, where the console and the log file show it.
    /// </summary>
    public static class NotificationHelper
    {
        /// <summary>
        /// buttonLabel is only appended in parentheses; nothing waits for the operator to act.
        /// </summary>
        public static void Create(string title, string message, string buttonLabel)
        {
            Debug.LogWarning($"[Notification] {title}: {message} ({buttonLabel})");
        }
    }
}
