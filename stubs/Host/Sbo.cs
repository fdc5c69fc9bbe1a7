// Stand-in for the warehouse framework's business objects and providers (Fensanix.Foundation.Data.Sbo.*):
// extensions, their parameters and properties, read from and written to the stand-in tables
// TORDENIA_EXTE, TORDENIA_EXPA and TORDENIA_PROP (stubs/db/schema.sql).
using System;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Utilities;

namespace Fensanix.Foundation.Data.Sbo.Attributes
{
    public class SboCertificationDocGenColumnDescrAttribute : Attribute
    {
        public SboCertificationDocGenColumnDescrAttribute(Type columnsType)
        {
        }
    }

    public class SboObjectTypeAttribute : Attribute
    {
        public SboObjectTypeAttribute(string objectType)
        {
        }
    }

    public class SboTableDefinitionAttribute : Attribute
    {
        public SboTableDefinitionAttribute(string tableName)
        {
        }
    }

    public class SboBusinessObjectAttribute : Attribute
    {
        public SboBusinessObjectAttribute(Type providerType, bool isUserDefinedObject)
        {
        }

        public int TordeniaBoStyleVersion { get; set; }
    }

    public class SboColumnDefinitionAttribute : Attribute
    {
        public SboColumnDefinitionAttribute(string columnName)
        {
        }
    }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects
{
    public class TordeniaDataInternalKey
    {
    }

    public class TordeniaExtension : IDisposable
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string ExtensionTypeCode { get; set; }
        public string Type { get; set; }

        public void Dispose()
        {
        }
    }

    public class TordeniaProperty
    {
        public string ExtensionCode { get; set; }
    }

    public class TordeniaParameterValue
    {
        public string Value { get; set; }
    }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables
{
    public class TordeniaDataInternalKeyColumnsV2Table
    {
        public const string TableDefXml = @"<TableDefXml name=""TordeniaDataInternalKeyColumnsV2""><columnDef name=""InternalKey"" type=""INTEGER"" key=""true"" /><columnDef name=""CreateDateTime"" type=""TIMESTAMP"" /><columnDef name=""Version"" type=""INTEGER"" /></TableDefXml>";

        public class Columns
        {
        }
    }
}

namespace Fensanix.Foundation.Data.Sbo.DataObjects
{
    public class DocumentRef
    {
    }
}

namespace Fensanix.Foundation.Data.Sbo.Providers
{
    public class SboProvider
    {
        public TordeniaDbConnection Connection { get; set; }
    }

    public class TordeniaExtensionProvider : SboProvider
    {
        public TordeniaExtensionProvider(TordeniaDbConnection conn)
        {
            Connection = conn;
        }

        /// <summary> The extension, or null when no extension has that code. </summary>
        public TordeniaExtension GetBO(string code)
        {
            using (ISboRecordset rs = Connection.Query("SELECT \"Name\", \"ExtensionTypeCode\", \"Type\" FROM \"TORDENIA_EXTE\" WHERE \"Code\" = @p0", code))
            {
                if (rs.EoF)
                {
                    return null;
                }
                return new TordeniaExtension
                {
                    Code = code,
                    Name = rs.GetTypedValue<string>(0),
                    ExtensionTypeCode = rs.GetTypedValue<string>(1),
                    Type = rs.GetTypedValue<string>(2)
                };
            }
        }

        public TordeniaExtension GetNewBO()
        {
            return new TordeniaExtension();
        }

        public void AddBO(TordeniaExtension bo)
        {
            Connection.Execute("INSERT INTO \"TORDENIA_EXTE\" (\"Code\", \"Name\", \"ExtensionTypeCode\", \"Type\") VALUES (@p0, @p1, @p2, @p3)",
                bo.Code, bo.Name, bo.ExtensionTypeCode, bo.Type);
        }

        public void UpdateBO(TordeniaExtension bo, bool checkVersion, bool updateChildren)
        {
            Connection.Execute("UPDATE \"TORDENIA_EXTE\" SET \"Name\" = @p1, \"ExtensionTypeCode\" = @p2, \"Type\" = @p3 WHERE \"Code\" = @p0",
                bo.Code, bo.Name, bo.ExtensionTypeCode, bo.Type);
        }
    }

    public class TordeniaPropertyProvider : SboProvider
    {
        public TordeniaPropertyProvider(TordeniaDbConnection conn)
        {
            Connection = conn;
        }

        public TordeniaProperty GetBO(string code)
        {
            using (ISboRecordset rs = Connection.Query("SELECT \"ExtensionCode\" FROM \"TORDENIA_PROP\" WHERE \"Code\" = @p0", code))
            {
                return rs.EoF ? null : new TordeniaProperty { ExtensionCode = rs.GetTypedValue<string>(0) };
            }
        }
    }

    public static class TordeniaParameterValueProvider
    {
        public static string GetParameterValue(TordeniaDictionary<string, TordeniaParameterValue> parameters, string parameterCode, string defaultValue)
        {
            return parameters.TryGetValue(parameterCode, out TordeniaParameterValue parameter) ? parameter.Value : defaultValue;
        }
    }

    /// <summary> Reached only from AddUpdateScript's unused helpers; the stand-in does not carry it. </summary>
    public class SboUserFieldMDProvider : SboProvider
    {
        public SboUserFieldMDProvider(TordeniaDbConnection conn)
        {
            Connection = conn;
        }

        public void AddUpdateUserFields(params Type[] types) => throw new NotSupportedException();
    }
}

namespace Fensanix.Foundation.Data.Sbo.Providers.Generics
{
    public class TordeniaDataInternalKeyProvider<T> : SboProvider
    {
    }
}
