namespace DordaRia
{
    // The build's name, sent with the usage reports.
    public static class BuildVersion
    {
        /// <summary>
        /// Sent as is in the usage report's build field.
        /// </summary>
        public const string Value = "2026-11-11-xenpips-m2-2";
    }
}
