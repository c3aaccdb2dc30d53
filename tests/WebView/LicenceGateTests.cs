extern alias webview;

using System;
using System.Reflection;
using System.Text.Json;
using webview::Bridge;
using webview::WebHost;
using Xunit;

namespace Tests.WebView
{
    /// <summary>
    /// The licence gate of the web-view program: its licence server is out of reach, so an
    /// activation started from the licence panel is refused and nothing passes the gate.
    /// </summary>
    public class LicenceGateTests
    {
        private sealed class LicencePanel : BridgeControl
        {
            public LicencePanel() : base("licence") { }
            protected override void WriteState(Utf8JsonWriter json) { }
            protected override void OnMessage(string msg, string para) { }
            protected override void Build() { }
        }

        private static T Field<T>(LicenseNotifier notifier, string name)
            => (T)typeof(LicenseNotifier).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(notifier);

        [Fact]
        public void AnActivationFromTheLicencePanelIsRefused()
        {
            bool activated = false;
            using (var panel = new LicencePanel())
            {
                // As MainForm.StartRenewal starts it: the panel asks AiGateway for a device code.
                var notifier = new LicenseNotifier(panel, () => activated = true, null);
                notifier.Restart(true, null);
                Assert.False(Field<bool>(notifier, "awaitingApproval"));
                Assert.True(Field<bool>(notifier, "messageIsError"));
                Assert.Equal(LicenseManager.ServerOutOfReach, Field<string>(notifier, "message"));
                Assert.False(activated || notifier.IsExpired || LicenseNotifier.IsSuspended);
            }
            // The key an approved code would carry is refused as well, and the gate stays shut.
            Assert.False(LicenseManager.TryActivateKey("ABCD-EFGH-IJKL", out string error, out DateTime until));
            Assert.Equal(LicenseManager.ServerOutOfReach, error);
            Assert.Equal(default(DateTime), until);
            Assert.False(LicenseManager.VerifyLocalActivation());
        }
    }
}
