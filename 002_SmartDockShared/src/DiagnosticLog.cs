using System;

namespace SmartDockShared
{
    /// <summary>
    /// Static delegate that routes diagnostic test events to a registered handler.
    /// </summary>
    public static class DiagnosticLog
    {
        /// <summary>
        /// Delegate set by the UI to receive diagnostic events.
        /// Signature: (target, test, result, detail)
        /// </summary>
        public static Action<string, string, string, string>? WriteEvent;

        /// <summary>
        /// Write a diagnostic event. Safe to call even if no UI handler is registered.
        /// </summary>
        public static void Write(string target, string test, string result, string detail)
        {
            // Null target and detail become empty strings, and any exception thrown by the handler
            // is swallowed, so a diagnostic write never fails the caller.
            try { WriteEvent?.Invoke(target ?? "", test, result, detail ?? ""); } catch { }
        }
    }
}
