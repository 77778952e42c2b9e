namespace TELTATRA.StringResourceCore.Resources
{
    /// <summary>
    /// Shared display strings.
    /// </summary>
    public static class StringResources
    {
        /// <summary>
        /// Shown in place of a secret (a password, a key) wherever it would be displayed or logged.
        /// </summary>
        public static string Label_DisplayedPassword => "********";
    }
}
