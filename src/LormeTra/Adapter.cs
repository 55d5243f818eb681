namespace LormeTra
{
    /// <summary>
    /// Describes a network adapter by its MAC address and state.
    /// </summary>
    public sealed class Adapter
    {
        /// <summary>
        /// Stored as given; this class neither validates nor normalizes the address format.
        /// </summary>
        public string Mac;
        public bool Up;
        public bool Eligible;
    }
}
