namespace HanziFloat
{
    /// <summary>
    /// 语言工具的构建标识值。
    /// </summary>
    public static class AppBuildInfo
    {
        /// <summary>许可证产品语言码（de / es / ita / ko）。</summary>
        public const string LangCode = "de";

        /// <summary>托盘/提示文案中的产品线（中文 / Korean / Spanish / Italian / German）。</summary>
        public const string AppLine = "Dialogs";

        /// <summary>本地数据目录后缀（如 .hanzi / .korean）。</summary>
        public const string StorageSuffix = ".dialogs";

        /// <summary>提示文案里的热键组合。</summary>
        public const string HotKeyModifiers = "Ctrl+Alt";

        /// <summary>是否启用许可证校验。</summary>
        public const bool LicenseEnabled = true;
    }
}
