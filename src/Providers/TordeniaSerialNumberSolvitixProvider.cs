/*
 * Validates serial numbers for object types "20" and "22" and returns the problems found as a
 * collection of errors, or null when there are none. The public IsSerialNumberAllowed hands those
 * types to the purchase-delivery check. That check flags serial numbers already linked to
 * documents and then runs the general checks: format, reservation status, stock held under another
 * ITRI or LUID, existing stock when creating new stock, and remaining stock without a serial
 * number. One error collection is passed from step to step. An optional controller, whose type
 * comes from the "SNCONTR" property and is cached in a static field, receives that collection last
 * and returns the final result.
 */
using Fensanix.Foundation.Collections;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Fensanix.Foundation;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Sbo.Logex.Data;
using Fensanix.Sbo.Logex.Data.Generators.SerialNumberController;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Providers.Generics;
using Fensanix.Sbo.Logex.Solvitix.Generators.SerialNumberController;
using System.Text.RegularExpressions;

namespace Fensanix.Sbo.Logex.Solvitix.Providers
{
    public class TordeniaSerialNumberSolvitixProvider : TordeniaSerialNumberProvider
    {
        /// <summary>
        /// Resolved controller type, shared by every instance in the process; it stays null while
        /// no usable extension is configured, so the lookup is retried on each call until one
        /// resolves.
        /// </summary>
        private static Type s_controllerType = null;

        public TordeniaSerialNumberSolvitixProvider() : base()
        {
        }

        /// <summary>
        /// Takes an existing connection, which every helper provider and query in this class
        /// reuses.
        /// </summary>
        public TordeniaSerialNumberSolvitixProvider(TordeniaDbConnection conn)
        {
            this.Connection = conn;
        }
        /// <summary>
        /// Starts from serial numbers that already have linked documents, adds one error for each,
        /// and then feeds that list into the general checks so that all errors end up in one
        /// collection.
        /// </summary>
        private Collection<FensanixError> IsSerialNumberAllowedForPurchaseDelivery(int? serialKey, Collection<string> serialNumbers, int? itriKey, bool? inStock, string tordeniaWarehouseCode, string sourceStorageLocationCode, string destinationStorageLocationCode, int? baseEntry, string baseType, string itemCode, Collection<string> fullListOfSerialNumbers, ref TordeniaDictionary<string, Data.Generators.SerialNumberController.SerialNumberWarnReply> warnings, bool useTrack)
        {
            Collection<FensanixError> listOfErrors = new Collection<FensanixError>();

            TordeniaSerialNumberLinkToDocumentProvider serialNumberLinkToDocumentProvider = new TordeniaSerialNumberLinkToDocumentProvider(Connection);
            // Each key of the returned dictionary is a serial number that has linked documents, so
            // each key yields one "already in stock" error.
            TordeniaDictionary<string, List<int>> linkedDocuments = serialNumberLinkToDocumentProvider.GetLinkedDocumentSerialNumber(serialKey, serialNumbers, itriKey, null, null, null, inStock, null, itemCode);

            foreach (string serialNumber in linkedDocuments.Keys)
            {
                if (linkedDocuments.Count > 0)
                {
                    listOfErrors.Add(Data.FensanixErrors.SerialNumberAlreadyInStock(s_log, serialNumber));
                }
            }

            // Both object types "20" and "22" reach this point, and the general checks always run
            // with type "20". The non-null list built above is reused, so the general checks
            // append to it rather than replace it.
            listOfErrors = IsSerialNumberAllowedGeneralChecks("20", null, serialKey, serialNumbers, itriKey, inStock, tordeniaWarehouseCode, null, sourceStorageLocationCode, destinationStorageLocationCode, itemCode, null, true, baseEntry, baseType, null, listOfErrors, fullListOfSerialNumbers, ref warnings, useTrack);

            // The general checks already turn an empty list into null; the empty-list test covers
            // a non-null empty result returned by the controller extension.
            if (listOfErrors != null && listOfErrors.Count == 0)
            {
                return null;
            }

            return listOfErrors;
        }

        /// <summary>
        /// Runs the checks in a fixed order, each appending to listOfErrors, which is created when
        /// null. The controller extension runs last and its return value replaces the list, so it
        /// can add errors or drop them.
        /// </summary>
        public Collection<FensanixError> IsSerialNumberAllowedGeneralChecks(string objectType, int? docEntry, int? serialKey, Collection<string> serialNumbers, int? itriKey, bool? inStock, string sourceTordeniaWarehouseCode, string destTordeniaWarehouseCode, string sourceStorageLocationCode, string destinationStorageLocationCode, string itemCode, int? numberOfNewSerialNumbers, bool isForCreatingNewStock, int? baseEntry, string baseType, int? luid, Collection<FensanixError> listOfErrors, Collection<string> fullListOfSerialNumbers, ref TordeniaDictionary<string, Data.Generators.SerialNumberController.SerialNumberWarnReply> warnings, bool useTrack)
        {
            if (listOfErrors == null)
            {
                listOfErrors = new Collection<FensanixError>();
            }
            TordeniaItemAllConnectionsProvider itemConn = new TordeniaItemAllConnectionsProvider(Connection);
            // Item info is read through the provider's cache; it supplies the serial number format
            // and the location tracking flag used further down.
            TordeniaItemInfo itemInfo = itemConn.GetCachedItemInfo(itemCode);

            // The format check runs only when the item defines a format; with no format, any
            // serial number text passes this step.
            if(!string.IsNullOrEmpty(itemInfo.SerialNumberFormat) && serialNumbers != null)
            {
                foreach (string serialNumber in serialNumbers)
                {
                    if (!SerialNumberMatchesFormat(serialNumber, itemInfo.SerialNumberFormat))
                    {
                        listOfErrors.Add(Data.FensanixErrors.SerialNumberDoesNotMatchFormat(s_log, serialNumber, itemCode, itemInfo.SerialNumberFormat));
                    }
                }
            }

            if (serialNumbers != null && serialNumbers.Count > 0)
            {
                string poolCode = null;
                string baseTypeLink = null;
                int? baseEntryLink = null;
                
                // The pool code and base document are taken from the first serial number of the
                // batch that the first returned entry belongs to. All three stay null when nothing
                // is found.
                SerialNumberInfoList serialInfo = GetSerialNumbersInfo(itemCode, serialNumbers);
                if (serialInfo.Count > 0)
                {
                    SerialNumberInfo firstSerialNumberInfo = serialInfo.GetFirstSerialNumber(serialInfo.FullList[0].BatchNumber);
                    if (firstSerialNumberInfo != null)
                    {
                        poolCode = firstSerialNumberInfo.PoolCode;
                        baseTypeLink = firstSerialNumberInfo.BaseType;
                        baseEntryLink = firstSerialNumberInfo.BaseEntry;
                    }
                }

                // The pool code found above scopes this query, and the base type and entry only
                // enrich the "reserved" error message.
                string query = Data.SboCommands.GetQueryCheckSerialNumberKeyIsReservedForAnotherDocument(objectType, docEntry, serialNumbers, itemCode, poolCode, Connection.DbCultureInfo);
                using (ISboRecordset rec = SboRecordsetHelper.RunQuery(s_log, query, Connection))
                {
                    while (!rec.EoF)
                    {
                        string status = rec.GetTypedValue<string>("Status");
                        // Status "R" means reserved for another document and "F" means not
                        // available. Any other status adds no error.
                        switch (status)
                        {
                            case "R":
                                listOfErrors.Add(Data.FensanixErrors.SerialNumberIsReservedForAnotherDocument(s_log, rec.GetTypedValue<string>("SerialNumber"), baseTypeLink, baseEntryLink));
                                break;
                            case "F":
                                listOfErrors.Add(Data.FensanixErrors.SerialNumberIsNotAvailable(s_log, rec.GetTypedValue<string>("SerialNumber"), poolCode));
                                break;
                            default:
                                break;
                        }
                        rec.MoveNext();
                    }
                }
            }

            // When the caller gives no count, it is derived: 1 for a single serial key; otherwise
            // the full list size minus the serial numbers that already have keys. For example, 5
            // serial numbers with 3 existing keys give 2 new ones.
            if (!numberOfNewSerialNumbers.HasValue)
            {
                TordeniaDictionary<string, int> existingSerialNumberKeys = GetSerialNumberKeyList(itemCode, fullListOfSerialNumbers, itriKey, false, inStock, null);
                numberOfNewSerialNumbers = serialKey.HasValue ? 1 : fullListOfSerialNumbers.Count - existingSerialNumberKeys.Count;
            }

            if (serialNumbers != null && serialNumbers.Count > 0)
            {
                // are there any serial numbers from another categories?
                if (itriKey.HasValue)
                {
                    // Serial numbers in stock under a different ITRI key are errors; this check
                    // only runs when an ITRI key is given.
                    string query = Data.SboCommands.GetQueryGetSerialNumberKeyWithDifferentItri(serialNumbers, itriKey, true, true, itemCode, Connection.DbCultureInfo);
                    using (ISboRecordset rec = SboRecordsetHelper.RunQuery(s_log, query, Connection))
                    {
                        while (!rec.EoF)
                        {
                            listOfErrors.Add(Data.FensanixErrors.SerialNumberInStockWithAnotherItri(s_log, rec.GetTypedValue<string>("SerialNumber")));
                            rec.MoveNext();
                        }
                    }
                }
                                
                // The LUID check needs a LUID, an item that tracks serial numbers by location, and
                // a call that is not creating new stock.
                if (luid.HasValue && itemInfo.TrackLocationSerialNumber && !isForCreatingNewStock)
                {
                    string query = Data.SboCommands.GetQueryGetSerialNumberKeyWithDifferentLUID(serialNumbers, itriKey, true, true, itemCode, luid, Connection.DbCultureInfo);
                    using (ISboRecordset rec = SboRecordsetHelper.RunQuery(s_log, query, Connection))
                    {
                        while (!rec.EoF)
                        {
                            listOfErrors.Add(Data.FensanixErrors.SerialNumberInStockWithAnotherLUID(s_log, rec.GetTypedValue<string>("SerialNumber"), luid.Value));
                            rec.MoveNext();
                        }
                    }
                }

                if (isForCreatingNewStock)
                {
                    // When creating new stock, any of these serial numbers that already has a key
                    // with in-stock set to true is an error, one per serial number.
                    TordeniaDictionary<string, int> existingSerialNumberKeys = GetSerialNumberKeyList(itemCode, serialNumbers, itriKey, true, true, null);

                    if (existingSerialNumberKeys.Count > 0)
                    {
                        foreach (string serialNumber in existingSerialNumberKeys.Keys)
                        {
                            listOfErrors.Add(Data.FensanixErrors.SerialNumberInStockNotAllowedWhenCreatingNewStock(s_log, serialNumber));
                        }
                    }
                }

            }

            // Skipped when creating new stock or when no new serial numbers are needed. Otherwise
            // the stock quantity that has no serial number yet must cover the new ones.
            if (!isForCreatingNewStock && numberOfNewSerialNumbers.Value > 0)
            {
                string query;
                query = Data.SboCommands.GetQueryGetNumberOfSerialNumbersWithNoSerialNumber(itemCode, null, itriKey, null, Connection.DbTool);

                using (ISboRecordset recordset = SboRecordsetHelper.RunQuery(s_log, query, Connection))
                {
                    // The first column is that quantity. For example, 2 units without serial
                    // numbers and 3 new ones give 2 - 3 = -1, which adds an error. An empty result
                    // adds none.
                    if (!recordset.EoF && recordset.GetTypedValue<double>(0) - numberOfNewSerialNumbers.Value < 0)
                    {
                        listOfErrors.Add(Data.FensanixErrors.MaximumSerialNumberInStockIsReached(s_log, numberOfNewSerialNumbers.Value, recordset.GetTypedValue<double>(0), null, null));
                    }
                }

                // The same capacity check is repeated for the single LUID when the item tracks
                // locations, and the LUID is passed into the error.
                if (luid.HasValue && itemInfo.TrackLocationSerialNumber)
                {
                    query = Data.SboCommands.GetQueryGetNumberOfSerialNumbersWithNoSerialNumber(itemCode, null, itriKey, luid, Connection.DbTool);

                    using (ISboRecordset recordset = SboRecordsetHelper.RunQuery(s_log, query, Connection))
                    {
                        if (!recordset.EoF && recordset.GetTypedValue<double>(0) - numberOfNewSerialNumbers.Value < 0)
                        {
                            listOfErrors.Add(Data.FensanixErrors.MaximumSerialNumberInStockIsReached(s_log, numberOfNewSerialNumbers.Value, recordset.GetTypedValue<double>(0), null, luid));
                        }
                    }
                }
            }

            // EXTENSION for serial number check
            var serialNumberController = GetSerialNumberSolvitixController();
            // Both a controller and its parameters must be present; without either, the built-in
            // checks alone decide the result.
            var controllerParameters = GetParametersSerialNumberController();
            if (serialNumberController != null && controllerParameters != null)
            {
                // The controller receives the accumulated list and the warnings by reference;
                // whatever it returns becomes the list returned below.
                listOfErrors = serialNumberController.IsSerialNumberAllowed(controllerParameters, objectType, docEntry, serialKey, serialNumbers, itriKey, inStock, sourceTordeniaWarehouseCode, destTordeniaWarehouseCode, sourceStorageLocationCode, destinationStorageLocationCode, baseEntry, baseType, itemCode, listOfErrors, fullListOfSerialNumbers, ref warnings, useTrack);
            }

            if (listOfErrors != null && listOfErrors.Count == 0)
            {
                return null;
            }

            return listOfErrors;
        }

        /// <summary>
        /// The format is used as a .NET regular expression. Unless it is anchored with ^ and $, a
        /// match anywhere inside the serial number is enough.
        /// </summary>
        private static bool SerialNumberMatchesFormat(string serialNumber, string serialFormat)
        {
            return Regex.IsMatch(serialNumber, serialFormat);
        }

        /// <summary>
        /// Convenience overload: the checked serial numbers also serve as the full list, and
        /// warnings start out null and are discarded afterwards.
        /// </summary>
        public Collection<FensanixError> IsSerialNumberAllowed(string objectType, int? docEntry, int? serialKey, Collection<string> serialNumbers, int? itriKey, bool? inStock, string sourceTordeniaWarehouseCode, string destinationTordeniaWarehouseCode, string sourceStorageLocationCode, string destinationStorageLocationCode, int? baseEntry, string baseType, string itemCode,
                                                           int? srcLuid, int? dstLuid, Collection<int> listOfLineNumbers, bool useTrack)
        {
            TordeniaDictionary<string, SerialNumberWarnReply> warnings = null;
            return IsSerialNumberAllowed(objectType, docEntry, serialKey, serialNumbers, itriKey, inStock, sourceTordeniaWarehouseCode, destinationTordeniaWarehouseCode, sourceStorageLocationCode, destinationStorageLocationCode, baseEntry, baseType, itemCode, srcLuid, dstLuid, listOfLineNumbers, serialNumbers, ref warnings, useTrack);
        }
        public Collection<FensanixError> IsSerialNumberAllowed(string objectType, int? docEntry, int? serialKey, Collection<string> serialNumbers, int? itriKey, bool? inStock, string sourceTordeniaWarehouseCode, string destinationTordeniaWarehouseCode, string sourceStorageLocationCode, string destinationStorageLocationCode, int? baseEntry, string baseType, string itemCode,
                                                               int? srcLuid, int? dstLuid, Collection<int> listOfLineNumbers, Collection<string> fullListOfSerialNumbers, ref TordeniaDictionary<string, SerialNumberWarnReply> warnings, bool useTrack)
        {
            // Only object types "20" and "22" are validated; any other type returns null, which
            // callers receive as no errors.
            if (objectType == "20" || objectType == "22")
            {
                return IsSerialNumberAllowedForPurchaseDelivery(serialKey, serialNumbers, itriKey, inStock, sourceTordeniaWarehouseCode, sourceStorageLocationCode, destinationStorageLocationCode, baseEntry, baseType, itemCode, fullListOfSerialNumbers, ref warnings, useTrack);
            }

            return null;
        }

        /// <summary>
        /// Finds the controller type through the "SNCONTR" property and its extension code, caches
        /// the type, and builds a new controller with this provider's connection on every call.
        /// </summary>
        public ISerialNumberSolvitixController GetSerialNumberSolvitixController()
        {
            // The null test is repeated inside the lock, so a thread that waited there skips the
            // lookup if another thread has already set the type.
            if (s_controllerType == null)
            {
                lock (this)
                {
                    if (s_controllerType == null)
                    {
                        TordeniaPropertyProvider prpProvider = new TordeniaPropertyProvider(Connection);
                        TordeniaProperty prp = prpProvider.GetBO("SNCONTR");

                        TordeniaExtensionProvider extProvider = new TordeniaExtensionProvider(Connection);
                        using (TordeniaExtension tordeniaExt = extProvider.GetBO(prp.ExtensionCode))
                        {
                            if (tordeniaExt != null)
                            {
                                string type = tordeniaExt.Type;
                                // Type.GetType returns null for a type name it cannot resolve, so
                                // an unknown name is logged and the extension is then treated as
                                // absent.
                                s_controllerType = Type.GetType(type);
                                if (s_controllerType == null)
                                {
                                    s_log.ErrorFormat("Serial number controller - The serial number controller of type '{0}' can NOT be found.", type);
                                }
                            }
                            else
                            {
                                s_log.ErrorFormat("Serial number controller - No serial number controller is set.");
                            }
                        }
                    }
                }
            }
            if (s_controllerType != null)
            {
                // The type needs a public parameterless constructor, and it must implement
                // ISerialNumberSolvitixController for the cast to succeed.
                var controller = (ISerialNumberSolvitixController)Activator.CreateInstance(s_controllerType);
                controller.Connection = Connection;
                return controller;
            }
            return null;
        }


        private static readonly Foundation.Diagnostics.ILog s_log = Foundation.Diagnostics.LogProvider.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
