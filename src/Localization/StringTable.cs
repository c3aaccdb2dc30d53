// Declarations of the hidden-string accessors of Localization.StringTable that the sidebar program
// calls. The text itself is not in this repository: each returns an empty string.
namespace Localization
{
    internal static class StringTable
    {
        public static string ActivatedMessagePrefix() => "";
        public static string ActivatedMessageSuffix() => "";
        public static string ActivatedTitle() => "";
        public static string BackButtonText() => "";
        public static string CodeInstructions() => "";
        public static string DecodedString35() => "";
        public static string LicenseFormIntro() => "";
        public static string LicenseFormTitle() => "";
        public static string OnlineValidationNote() => "";
        public static string QrRenderFailed() => "";
        public static string QrUnavailable() => "";
        public static string ScanPrompt() => "";
        public static string ScanQrPrompt() => "";
        public static string StatusSeparator() => "";
        public static string SystemIdCaption() => "";
        public static string SystemIdLoading() => "";
        public static string SystemIdMissing() => "";
        public static string SystemIdUnavailable() => "";
        public static string SystemIdUnavailableHint() => "";
        public static string UsernameCaption() => "";
        public static string VerifyButtonText() => "";
        public static string VerifyingCode() => "";
    }
}
