/*
 * Switches for optional parts of the program, kept in the local store.
 */
namespace WebHost
{
    public static class FeatureFlags
    {
        private const string ListenerKey = "feature.listener";
        private const string LabelKey = "feature.label";

        // The phone listener view is on unless it was switched off.
        public static bool IsListenerEnabled() => SqliteStore.GetValue(ListenerKey) != "0";

        // The text shown beside the licence details; blank unless one is stored.
        public static string GetLabelText() => SqliteStore.GetValue(LabelKey) ?? string.Empty;
    }
}
