using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Providers.Generics;
using Fensanix.Sbo.Logex.Solvitix.BusinessObjects;


namespace Fensanix.Sbo.Logex.Solvitix.Providers
{
    /// <summary>
    /// Reads and writes the TordeniaMovilitasTokenNOV business object through the internal-key
    /// provider base class, which supplies all of the behaviour.
    /// </summary>
    public class TordeniaMovilitasTokenSolvitixProvider : TordeniaDataInternalKeyProvider<TordeniaMovilitasTokenNOV>
    {
        #region Constructors

        public TordeniaMovilitasTokenSolvitixProvider() : base()
        {
        }

        /// <summary>
        /// This constructor does not call base(); the connection is assigned afterwards.
        /// </summary>
        public TordeniaMovilitasTokenSolvitixProvider(TordeniaDbConnection conn)
        {
            Connection = conn;
        }

        #endregion
        private static readonly Foundation.Diagnostics.ILog s_log = Foundation.Diagnostics.LogProvider.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
