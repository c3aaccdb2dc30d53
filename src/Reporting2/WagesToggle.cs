/*
 * Keeps the per-company wages switch in SettingStore and notifies registered listeners
 * synchronously after each write.
 */
using System;
using Reconciliation;

namespace Reporting2
{
    /// <summary>
    /// Accessor for the wages master switch; listeners are notified whenever
    /// the switch is changed.
    /// </summary>
    public static class WagesToggle
    {
        public const string WagesEnabledKey = "Wages.Enabled";

        /// <summary>
        /// This multicast delegate holds every registered listener and is replaced as a whole on
        /// each change.
        /// </summary>
        private static Action enabledChanged;

        /// <summary>
        /// Retries the combine until no other thread has changed the delegate in between, so
        /// concurrent adds and removes are not lost even though no lock is taken.
        /// </summary>
        public static void AddEnabledListener(Action listener) { Action current = enabledChanged, previous; do { previous = current; Action combined = (Action)Delegate.Combine(previous, listener); current = System.Threading.Interlocked.CompareExchange(ref enabledChanged, combined, previous); } while (!ReferenceEquals(current, previous)); }

        public static void RemoveEnabledListener(Action listener)
        {
            Action current = enabledChanged, previous;
            // Uses the same compare-and-swap loop; removing a listener that was never added leaves
            // the delegate unchanged.
            do { previous = current; Action remaining = (Action)Delegate.Remove(previous, listener); current = System.Threading.Interlocked.CompareExchange(ref enabledChanged, remaining, previous); } while (!ReferenceEquals(current, previous));
        }

        public static bool IsWagesEnabled(string company = null)
        {
            // The switch is on only when the trimmed setting equals nt() exactly, case included;
            // any other stored value reads as off.
            return SettingStore.GetSetting(Resources.Messages.BbJ(), Resources.Messages.s(), company).Trim() == Resources.Messages.nt();
        }

        /// <summary>
        /// Saves first and then notifies, so listeners that read IsWagesEnabled see the new value.
        /// They run on the caller's thread even when the value did not change, and an exception
        /// from one reaches the caller after the save.
        /// </summary>
        public static void SetWagesEnabled(bool enabled, string company = null) { SettingStore.SetSetting(Resources.Messages.BbJ(), enabled ? Resources.Messages.nt() : Resources.Messages.nU(), company); enabledChanged?.Invoke(); }
    }
}
