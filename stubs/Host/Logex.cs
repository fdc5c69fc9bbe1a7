// Stand-in for the warehouse system's own library (Fensanix.Sbo.Logex.Data.*): its errors, its
// serial-number queries and providers on the stand-in tables of stubs/db/schema.sql, and the
// serial number controller contract through which it loads the extension.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Fensanix.Foundation;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.DbClient;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.DataObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Data.SqlClient;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.DataObjects;

namespace Fensanix.Sbo.Logex.Data
{
    public static class FensanixErrors
    {
        public static FensanixError SerialNumberForRangeShouldBeNumeric(ILog log, string serialNumber)
            => Error(log, 2001, "Serial number '{0}' of a range should end in a number.", serialNumber);

        public static FensanixError SerialNumberForRangeAmountDigitsShouldBeEqual(ILog log, string startSerialNumber, string endSerialNumber)
            => Error(log, 2002, "The numbers of serial numbers '{0}' and '{1}' should have the same amount of digits.", startSerialNumber, endSerialNumber);

        public static FensanixError SerialNumberForRangePrefixDoesNotMatch(ILog log, string startSerialNumber, string endSerialNumber)
            => Error(log, 2003, "The prefixes of serial numbers '{0}' and '{1}' do not match.", startSerialNumber, endSerialNumber);

        public static FensanixError NumberOfSerialNumbersShouldBeMoreThanZero(ILog log)
            => Error(log, 2004, "The number of serial numbers should be more than zero.");

        public static FensanixError DoesntStartWithPrefix(ILog log, string serialNumber, string prefix)
            => Error(log, 2005, "Serial number '{0}' does not start with prefix '{1}'.", serialNumber, prefix);

        public static FensanixError DoesntEndWithSuffix(ILog log, string serialNumber, string suffix)
            => Error(log, 2006, "Serial number '{0}' does not end with suffix '{1}'.", serialNumber, suffix);

        public static FensanixError IsShorterThanLength(ILog log, string serialNumber, int length)
            => Error(log, 2007, "Serial number '{0}' is shorter than {1} characters.", serialNumber, length);

        public static FensanixError IsLongerThanLength(ILog log, string serialNumber, int length)
            => Error(log, 2008, "Serial number '{0}' is longer than {1} characters.", serialNumber, length);

        public static FensanixError SumOfPrefixSuffixLengthsIsGreaterOrEqualToTotalLength(ILog log, int totalLength, string prefix, string suffix)
            => Error(log, 2009, "Prefix '{1}' and suffix '{2}' together are not shorter than the total length {0}.", totalLength, prefix, suffix);

        public static FensanixError ContainsDisallowedCharacters(ILog log, string serialNumber)
            => Error(log, 2010, "Serial number '{0}' contains disallowed characters.", serialNumber);

        public static FensanixError NotEnoughSerialNumberForLength(ILog log, int totalLength)
            => Error(log, 2011, "There are not enough serial numbers left for the length {0}.", totalLength);

        public static FensanixError SerialNumberAlreadyInStock(ILog log, string serialNumber)
            => Error(log, 2012, "Serial number '{0}' is already in stock.", serialNumber);

        public static FensanixError SerialNumberDoesNotMatchFormat(ILog log, string serialNumber, string itemCode, string serialNumberFormat)
            => Error(log, 2013, "Serial number '{0}' does not match the format '{2}' of item '{1}'.", serialNumber, itemCode, serialNumberFormat);

        public static FensanixError SerialNumberIsReservedForAnotherDocument(ILog log, string serialNumber, string baseType, int? baseEntry)
            => Error(log, 2014, "Serial number '{0}' is reserved for another document ({1} {2}).", serialNumber, baseType, baseEntry);

        public static FensanixError SerialNumberIsNotAvailable(ILog log, string serialNumber, string poolCode)
            => Error(log, 2015, "Serial number '{0}' is not available (pool '{1}').", serialNumber, poolCode);

        public static FensanixError SerialNumberInStockWithAnotherItri(ILog log, string serialNumber)
            => Error(log, 2016, "Serial number '{0}' is in stock with another batch.", serialNumber);

        public static FensanixError SerialNumberInStockWithAnotherLUID(ILog log, string serialNumber, int luid)
            => Error(log, 2017, "Serial number '{0}' is in stock on another logistic unit than {1}.", serialNumber, luid);

        public static FensanixError SerialNumberInStockNotAllowedWhenCreatingNewStock(ILog log, string serialNumber)
            => Error(log, 2018, "Serial number '{0}' is in stock; it can not be used for new stock.", serialNumber);

        public static FensanixError MaximumSerialNumberInStockIsReached(ILog log, int numberOfNewSerialNumbers, double numberOfFreeSerialNumbers, string tordeniaWarehouseCode, int? luid)
            => Error(log, 2019, "The maximum of serial numbers in stock is reached{2}: {0} new, {1} free.", numberOfNewSerialNumbers, numberOfFreeSerialNumbers,
                     luid.HasValue ? " on logistic unit '" + luid + "'" : "");

        private static FensanixError Error(ILog log, int code, string format, params object[] values)
        {
            FensanixError error = new FensanixError(code, string.Format(CultureInfo.InvariantCulture, format, values), values);
            log.Error(error.Message);
            return error;
        }
    }

    /// <summary> The serial-number queries of the host, as SQL text on TORDENIA_SENU and TORDENIA_STOCK. </summary>
    public static class SboCommands
    {
        /// <summary> Rows (SerialNumber, Status) reserved for another document (R) or not free (F). </summary>
        public static string GetQueryCheckSerialNumberKeyIsReservedForAnotherDocument(string objectType, int? docEntry, Collection<string> serialNumbers, string itemCode, string poolCode, CultureInfo culture)
        {
            return SelectSerialNumbers(serialNumbers, false, true, itemCode, culture) +
                   " AND (\"Status\" = 'F' OR (\"Status\" = 'R' AND NOT (\"ReservedObjType\" <=> " + Value(objectType, culture) +
                   " AND \"ReservedDocEntry\" <=> " + Value(docEntry, culture) + ")))";
        }

        public static string GetQueryGetSerialNumberKeyWithDifferentItri(Collection<string> serialNumbers, int? itriKey, bool onlyInStock, bool onlyThisItem, string itemCode, CultureInfo culture)
        {
            return SelectSerialNumbers(serialNumbers, onlyInStock, onlyThisItem, itemCode, culture) + " AND \"ItriKey\" <> " + Value(itriKey, culture);
        }

        public static string GetQueryGetSerialNumberKeyWithDifferentLUID(Collection<string> serialNumbers, int? itriKey, bool onlyInStock, bool onlyThisItem, string itemCode, int? luid, CultureInfo culture)
        {
            return SelectSerialNumbers(serialNumbers, onlyInStock, onlyThisItem, itemCode, culture) +
                   (itriKey.HasValue ? " AND \"ItriKey\" = " + Value(itriKey, culture) : "") + " AND \"LUID\" <> " + Value(luid, culture);
        }

        /// <summary>
        /// One value: the stock quantity less the serial numbers in stock, for the item, its ITRI and
        /// the LUID when given. The stand-in's stock has no warehouse column.
        /// </summary>
        public static string GetQueryGetNumberOfSerialNumbersWithNoSerialNumber(string itemCode, string tordeniaWarehouseCode, int? itriKey, int? luid, DbTool dbTool)
        {
            string filter = "\"ItemCode\" = " + Value(itemCode, dbTool.CultureInfo) +
                            (itriKey.HasValue ? " AND \"ItriKey\" = " + Value(itriKey, dbTool.CultureInfo) : "") +
                            (luid.HasValue ? " AND \"LUID\" = " + Value(luid, dbTool.CultureInfo) : "");
            return "SELECT (SELECT IFNULL(SUM(\"Quantity\"), 0) FROM \"TORDENIA_STOCK\" WHERE " + filter + ")" +
                   " - (SELECT COUNT(*) FROM \"TORDENIA_SENU\" WHERE \"InStock\" = 'Y' AND " + filter + ")";
        }

        private static string SelectSerialNumbers(Collection<string> serialNumbers, bool onlyInStock, bool onlyThisItem, string itemCode, CultureInfo culture)
        {
            return "SELECT \"SerialNumber\", \"Status\" FROM \"TORDENIA_SENU\" WHERE \"SerialNumber\" IN (" +
                   string.Join(", ", serialNumbers.Select(serialNumber => Value(serialNumber, culture))) + ")" +
                   (onlyThisItem ? " AND \"ItemCode\" = " + Value(itemCode, culture) : "") +
                   (onlyInStock ? " AND \"InStock\" = 'Y'" : "");
        }

        private static string Value(object value, CultureInfo culture)
        {
            return SqlCommandHelper.FormatAndEscapeColumnValue(value, culture);
        }
    }
}

namespace Fensanix.Sbo.Logex.Data.BusinessObjects
{
    // Reached only from AddUpdateScript's unused helpers; the stand-in does not carry them.
    public class TordeniaWorkflow
    {
        public string ObjType { get; set; }
        public int InternalKey { get; set; }
    }

    public class TordeniaWorkflowScript
    {
        public string Name { get; set; }
        public string ExecutionType { get; set; }
    }

    public class TordeniaReportType : IDisposable
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public bool Locked { get; set; }

        public void Dispose()
        {
        }
    }
}

namespace Fensanix.Sbo.Logex.Data.DataObjects
{
    public class SerialNumberInfo
    {
        public string BatchNumber { get; set; }
        public string PoolCode { get; set; }
        public string BaseType { get; set; }
        public int? BaseEntry { get; set; }
    }

    public class SerialNumberInfoList
    {
        public List<SerialNumberInfo> FullList { get; } = new List<SerialNumberInfo>();
        public int Count => FullList.Count;

        public SerialNumberInfo GetFirstSerialNumber(string batchNumber)
        {
            return FullList.FirstOrDefault(info => info.BatchNumber == batchNumber);
        }
    }

    public class TordeniaItemInfo
    {
        public string SerialNumberFormat { get; set; }
        public bool TrackLocationSerialNumber { get; set; }
    }
}

namespace Fensanix.Sbo.Logex.Data.Generators.SerialNumberController
{
    public class SerialNumberWarnReply
    {
    }

    public enum EnterSerialNumbers
    {
        No
    }

    /// <summary> What the host calls on the serial number controller set on property SNCONTR. </summary>
    public interface ISerialNumberController
    {
        TordeniaDbConnection Connection { get; set; }

        Collection<string> CreateSerialNumberRange(TordeniaDictionary<string, TordeniaParameterValue> parameters, string startSerialNumber,
            string endSerialNumber, DocumentRef docRef);

        int SerialNumbersAdded(TordeniaDictionary<string, TordeniaParameterValue> parameters, Collection<string> createdSerialNumbers, DocumentRef docRef);

        EnterSerialNumbers NeedToEnterSerialNumbers(TordeniaDictionary<string, TordeniaParameterValue> parameters, string fromTordeniaWarehouse, string toTordeniaWarehouse,
            string fromLocation, string toLocation, Collection<string> listOfItemCodes);

        Collection<FensanixError> IsSerialNumberAllowed(TordeniaDictionary<string, TordeniaParameterValue> parameters, string objectType, int? docEntry, int? serialKey,
            Collection<string> serialNumbers, int? itriKey, bool? inStock, string sourceTordeniaWarehouseCode, string destinationTordeniaWarehouseCode,
            string sourceStorageLocationCode, string destinationStorageLocationCode, int? baseEntry, string baseType, string itemCode,
            Collection<FensanixError> listOfErrors, Collection<string> fullListOfSerialNumbers, ref TordeniaDictionary<string, SerialNumberWarnReply> warnings);
    }
}

namespace Fensanix.Sbo.Logex.Data.Providers
{
    public class TordeniaSerialNumberProvider : SboProvider
    {
        public TordeniaSerialNumberProvider()
        {
        }

        public TordeniaSerialNumberProvider(TordeniaDbConnection conn)
        {
            Connection = conn;
        }

        /// <summary> Parameter SC-AIUC of the serial number controller. </summary>
        public bool AllwaysEnterInUppercase()
        {
            TordeniaDictionary<string, TordeniaParameterValue> parameters = GetParametersSerialNumberController();
            return parameters != null && bool.TryParse(TordeniaParameterValueProvider.GetParameterValue(parameters, "SC-AIUC", null), out bool uppercase) && uppercase;
        }

        /// <summary>
        /// The parameters of the extension set on property SNCONTR, keyed by parameter code, with the
        /// value that was set or else the default; null when no extension is set.
        /// </summary>
        public TordeniaDictionary<string, TordeniaParameterValue> GetParametersSerialNumberController()
        {
            TordeniaProperty property = new TordeniaPropertyProvider(Connection).GetBO("SNCONTR");
            if (property?.ExtensionCode == null)
            {
                return null;
            }
            TordeniaDictionary<string, TordeniaParameterValue> parameters = new TordeniaDictionary<string, TordeniaParameterValue>();
            using (ISboRecordset rs = Connection.Query("SELECT \"ParameterCode\", IFNULL(\"Value\", \"DefaultValue\") FROM \"TORDENIA_EXPA\" WHERE \"ExtensionCode\" = @p0", property.ExtensionCode))
            {
                for (; !rs.EoF; rs.MoveNext())
                {
                    parameters[rs.GetTypedValue<string>(0)] = new TordeniaParameterValue { Value = rs.GetTypedValue<string>(1) };
                }
            }
            return parameters;
        }

        public SerialNumberInfoList GetSerialNumbersInfo(string itemCode, Collection<string> serialNumbers)
        {
            SerialNumberInfoList list = new SerialNumberInfoList();
            foreach (string serialNumber in serialNumbers)
            {
                using (ISboRecordset rs = Connection.Query("SELECT I.\"BatchNumber\", S.\"PoolCode\", S.\"BaseType\", S.\"BaseEntry\" FROM \"TORDENIA_SENU\" S " +
                    "LEFT JOIN \"TORDENIA_ITRI\" I ON I.\"InternalKey\" = S.\"ItriKey\" WHERE S.\"ItemCode\" = @p0 AND S.\"SerialNumber\" = @p1", itemCode, serialNumber))
                {
                    for (; !rs.EoF; rs.MoveNext())
                    {
                        list.FullList.Add(new SerialNumberInfo
                        {
                            BatchNumber = rs.GetTypedValue<string>(0),
                            PoolCode = rs.GetTypedValue<string>(1),
                            BaseType = rs.GetTypedValue<string>(2),
                            BaseEntry = rs.GetTypedValue<int?>(3)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The keys of the item's serial numbers that exist, under the given ITRI only when
        /// onlyThisItri is set, in or out of stock when inStock is given, on the LUID when given.
        /// </summary>
        public TordeniaDictionary<string, int> GetSerialNumberKeyList(string itemCode, Collection<string> serialNumbers, int? itriKey, bool onlyThisItri, bool? inStock, int? luid)
        {
            TordeniaDictionary<string, int> keys = new TordeniaDictionary<string, int>();
            foreach (string serialNumber in serialNumbers)
            {
                using (ISboRecordset rs = Connection.Query("SELECT \"InternalKey\" FROM \"TORDENIA_SENU\" WHERE \"ItemCode\" = @p0 AND \"SerialNumber\" = @p1" +
                    " AND (@p2 IS NULL OR \"ItriKey\" = @p2) AND (@p3 IS NULL OR \"InStock\" = @p3) AND (@p4 IS NULL OR \"LUID\" = @p4)",
                    itemCode, serialNumber, onlyThisItri ? itriKey : null, YesNo(inStock), luid))
                {
                    if (!rs.EoF)
                    {
                        keys[serialNumber] = rs.GetTypedValue<int>(0);
                    }
                }
            }
            return keys;
        }

        internal static string YesNo(bool? value)
        {
            return value.HasValue ? (value.Value ? "Y" : "N") : null;
        }
    }

    public class TordeniaSerialNumberLinkToDocumentProvider : SboProvider
    {
        public TordeniaSerialNumberLinkToDocumentProvider(TordeniaDbConnection conn)
        {
            Connection = conn;
        }

        /// <summary>
        /// The item's serial numbers that are linked to a document, each with the entries of its
        /// documents. The base document and LUID filters are not held by the stand-in.
        /// </summary>
        public TordeniaDictionary<string, List<int>> GetLinkedDocumentSerialNumber(int? serialKey, Collection<string> serialNumbers, int? itriKey, string baseType,
            int? baseEntry, int? baseLine, bool? inStock, int? luid, string itemCode)
        {
            TordeniaDictionary<string, List<int>> linkedDocuments = new TordeniaDictionary<string, List<int>>();
            foreach (string serialNumber in serialNumbers)
            {
                using (ISboRecordset rs = Connection.Query("SELECT \"BaseEntry\" FROM \"TORDENIA_SENU\" WHERE \"ItemCode\" = @p0 AND \"SerialNumber\" = @p1 AND \"BaseEntry\" IS NOT NULL" +
                    " AND (@p2 IS NULL OR \"InternalKey\" = @p2) AND (@p3 IS NULL OR \"ItriKey\" = @p3) AND (@p4 IS NULL OR \"InStock\" = @p4)",
                    itemCode, serialNumber, serialKey, itriKey, TordeniaSerialNumberProvider.YesNo(inStock)))
                {
                    for (; !rs.EoF; rs.MoveNext())
                    {
                        if (!linkedDocuments.ContainsKey(serialNumber))
                        {
                            linkedDocuments[serialNumber] = new List<int>();
                        }
                        linkedDocuments[serialNumber].Add(rs.GetTypedValue<int>(0));
                    }
                }
            }
            return linkedDocuments;
        }
    }

    public class TordeniaItemAllConnectionsProvider : SboProvider
    {
        public TordeniaItemAllConnectionsProvider(TordeniaDbConnection conn)
        {
            Connection = conn;
        }

        /// <summary> The item's serial-number settings from OITM, or null for an unknown item. </summary>
        public TordeniaItemInfo GetCachedItemInfo(string itemCode)
        {
            using (ISboRecordset rs = Connection.Query("SELECT \"SerialNumberFormat\", \"TrackLocationSerialNumber\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", itemCode))
            {
                return rs.EoF ? null : new TordeniaItemInfo
                {
                    SerialNumberFormat = rs.GetTypedValue<string>(0),
                    TrackLocationSerialNumber = rs.GetTypedValue<string>(1) == "Y"
                };
            }
        }
    }

    public class TordeniaDbVersionUpdaterProvider : SboProvider
    {
        public TordeniaDbVersionUpdaterProvider(TordeniaDbConnection conn)
        {
            Connection = conn;
        }

        public void AddUpdateExtension(string code, string name, Type type, string extensionTypeCode)
        {
            TordeniaExtensionProvider provider = new TordeniaExtensionProvider(Connection);
            using (TordeniaExtension existing = provider.GetBO(code))
            using (TordeniaExtension bo = existing ?? provider.GetNewBO())
            {
                bo.Code = code;
                bo.Name = name;
                bo.ExtensionTypeCode = extensionTypeCode;
                bo.Type = Foundation.Reflection.ReflectionHelper.GetTypeAndAssemblyName(type);
                if (existing == null)
                {
                    provider.AddBO(bo);
                }
                else
                {
                    provider.UpdateBO(bo, false, false);
                }
            }
        }

        /// <summary> Inserts the parameter, or updates all of it but the value that was set. </summary>
        public void AddUpdateExtensionParameter(string code, string name, string extensionCode, string converterCode, string defaultValue, string parameterCode, string grouping)
        {
            Connection.Execute("INSERT INTO \"TORDENIA_EXPA\" (\"Code\", \"Name\", \"ExtensionCode\", \"ConverterCode\", \"DefaultValue\", \"ParameterCode\", \"Grouping\")" +
                " VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6) ON DUPLICATE KEY UPDATE \"Name\" = @p1, \"ExtensionCode\" = @p2, \"ConverterCode\" = @p3," +
                " \"DefaultValue\" = @p4, \"ParameterCode\" = @p5, \"Grouping\" = @p6",
                code, name, extensionCode, converterCode, defaultValue, parameterCode, grouping);
        }
    }

    // Reached only from AddUpdateScript's unused helpers; the stand-in does not carry them.
    public class TordeniaWorkflowProvider : SboProvider
    {
        public TordeniaWorkflowProvider(TordeniaDbConnection conn)
        {
            Connection = conn;
        }

        public TordeniaWorkflow GetWorkflowByName(string name) => throw new NotSupportedException();
    }

    public class TordeniaWorkflowScriptProvider : SboProvider
    {
        public TordeniaWorkflowScriptProvider(TordeniaDbConnection conn)
        {
            Connection = conn;
        }

        public TordeniaWorkflowScript GetNewBO() => throw new NotSupportedException();
        public TordeniaWorkflowScript GetBO(int internalKey) => throw new NotSupportedException();
        public void AddBO(TordeniaWorkflowScript bo) => throw new NotSupportedException();
        public void UpdateSourceFromFileAndCompile(TordeniaWorkflowScript bo, string sourceFilePath, TordeniaDbConnection conn) => throw new NotSupportedException();
    }

    public class TordeniaReportTypeProvider : SboProvider
    {
        public TordeniaReportTypeProvider(TordeniaDbConnection conn)
        {
            Connection = conn;
        }

        public TordeniaReportType GetBO(string code) => throw new NotSupportedException();
        public TordeniaReportType GetNewBO() => throw new NotSupportedException();
        public void AddBO(TordeniaReportType bo) => throw new NotSupportedException();
        public void UpdateBO(TordeniaReportType bo, bool checkVersion, bool updateChildren) => throw new NotSupportedException();
    }
}
