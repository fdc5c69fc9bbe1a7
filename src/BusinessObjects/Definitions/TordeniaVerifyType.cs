namespace Fensanix.Sbo.Logex.Solvitix.BusinessObjects.Definitions
{
    /// <summary> The verify type </summary>
    public enum TordeniaVerifyType
    {
        /// <summary>
        /// Only the member names are defined here; the meaning of each value depends on the code
        /// that uses it.
        /// </summary>
        One,
        All,
        None
    }
}
