/*
 * Extends ISerialNumberController with a single validation method. The method receives the
 * parameter values, the document and base-document context, the item, the source and destination
 * warehouse and storage location, and the serial numbers to check. It returns a collection of
 * errors and reports warnings through a dictionary passed by reference. Because the dictionary is
 * passed by ref, an implementation can replace it as well as add entries to it.
 */
using System.Collections.ObjectModel;
using Fensanix.Foundation;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Reflection;
using Fensanix.Sbo.Logex.Data.Generators.SerialNumberController;

namespace Fensanix.Sbo.Logex.Solvitix.Generators.SerialNumberController
{
    /// <summary>
    /// Both an error collection to fill and a returned collection appear in the signature, so
    /// callers should use the returned one.
    /// </summary>
    public interface ISerialNumberSolvitixController : ISerialNumberController
    {
        #region Interface Methods
        /// <summary> Check if the serial numbers are allowed </summary>
        Collection<FensanixError> IsSerialNumberAllowed(TordeniaDictionary<string, TordeniaParameterValue> parameters, string objectType, int? docEntry, int? serialKey, Collection<string> serialNumbers, int? itriKey, bool? inStock, string sourceTordeniaWarehouseCode,
            string destinationTordeniaWarehouseCode, string sourceStorageLocationCode, string destinationStorageLocationCode, int? baseEntry, string baseType, string itemCode, Collection<FensanixError> listOfErrors, Collection<string> fullListOfSerialNumbers,
            ref TordeniaDictionary<string, SerialNumberWarnReply> warnings, bool useTrack);
        #endregion Interface Methods
    }
}
