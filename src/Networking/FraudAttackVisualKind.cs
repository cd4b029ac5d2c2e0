namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// VisualKind values of a FraudAttackNode that the network side reads. A knockback beam is the
    /// beam line kind, the only kind that carries width, radius, damage and segments.
    /// </summary>
    internal static class FraudAttackVisualKind
    {
        internal const byte KnockbackBeam = 2;
    }
}
