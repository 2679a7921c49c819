/*
 * Defines constants and a result enum for license keys: the format version, the trial and warning
 * day counts, the byte sizes of a key's payload and MAC, and the outcomes a key check can report.
 */
namespace HanziFloat.Services
{
    /// <summary>
    /// 各语言许可证的格式常量。
    /// </summary>
    public static class LicenseInfo
    {
        public const char FormatVersion = '1';
        public const int TrialDays = 7;
        public const int WarningDaysThreshold = 3;
        public const string SecretKeyBase64 = "REPLACE_WITH_BASE64_SECRET_KEY";
        public const int PayloadBytes = 5;
        public const int MacBytes = 5;
    }

    public enum LicenseKeyStatus
    {
        Valid,
        InvalidFormat,
        WrongProduct,
        WrongLanguage,
        BadSignature,
        Expired,
        NotConfigured
    }
}
