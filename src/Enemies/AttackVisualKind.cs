namespace ULTRAKILL.Bloodlink.Enemies
{
    /// <summary>
    /// The VisualKind byte of a FraudAttackNode. FraudAttackCodec sends the colour for every kind
    /// but None, the sprite variant only for Sprite and the beam segments only for BeamLine.
    /// </summary>
    internal enum AttackVisualKind : byte
    {
        None = 0,
        Sprite = 1,
        BeamLine = 2,
        Color = 3,
        Tint = 4
    }
}
