namespace Brimerel.MethodEditor.Link
{
    /// <summary>
    /// How collision energies are given.
    /// </summary>
    public enum CollisionEnergyMode
    {
        /// <summary>Normalized collision energy</summary>
        NCE,
        /// <summary>Higher-energy collisional dissociation energy</summary>
        HCD
    }
}
