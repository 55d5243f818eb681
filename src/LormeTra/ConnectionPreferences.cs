namespace LormeTra
{
    /// <summary>
    /// Per-workstation connection preferences (shop code and chosen MAC).
    /// </summary>
    public sealed class ConnectionPreferences
    {
        public string shopCode;
        public string macAddress;
        /// <summary>
        /// Zero until assigned; nothing here updates it when the other fields change.
        /// </summary>
        public long updatedUtcTicks;
    }
}
