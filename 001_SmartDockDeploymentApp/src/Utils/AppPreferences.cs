using Microsoft.Maui.Storage;
using SmartDockShared.Models;

namespace SmartDockDeploymentApp.Utils
{
    public static class AppPreferences
    {
        private const string PREFS_LAST_ACCOUNT = "last_account";

        /// <summary>
        /// Returns an empty string when no account has been stored yet.
        /// </summary>
        public static string GetLastAccount()
        {
            string accountJson = Preferences.Default.Get(PREFS_LAST_ACCOUNT, "");
            return accountJson;
        }

        public static void SetLastAccount(string account)
        {
            Preferences.Default.Set(PREFS_LAST_ACCOUNT, account);
        }
    }
}
