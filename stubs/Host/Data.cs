// Stand-in for the warehouse framework's data layer (Fensanix.Foundation.Data.*): the company
// database is reached on MariaDB through MySqlConnector, with ANSI_QUOTES so that the project's
// double-quoted identifiers keep their meaning; the REST client speaks JSON over HTTP.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Transactions;
using System.Xml.Linq;
using Fensanix.Foundation.Data.DbClient;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Data.SqlClient;
using Fensanix.Foundation.Diagnostics;
using MySqlConnector;

namespace Fensanix.Foundation.Data.Sbo
{
    public enum SboServerType
    {
        SboServer_MSSQL2008,
        SboServer_HANADB
    }

    public class TordeniaConnectionString
    {
        public SboServerType ServerType { get; internal set; }
        public TordeniaDbSchema CompanyDBSchema { get; internal set; }
    }

    public class TordeniaDbSchema
    {
        public string SchemaName { get; internal set; }
    }

    /// <summary>
    /// Reads the keys Server, CompanyDB, DbUserName, DbPassword, ServerType and DBCultureInfo of the
    /// host's connection string; the other keys belong to the real host and are ignored.
    /// </summary>
    public class TordeniaDbConnection : IDisposable
    {
        private readonly MySqlConnection m_connection;

        public TordeniaDbConnection(string connectionString)
        {
            DbConnectionStringBuilder keys = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string Get(string key) => keys.TryGetValue(key, out object value) ? (string)value : null;

            ConnectionStringObject = new TordeniaConnectionString
            {
                ServerType = (SboServerType)Enum.Parse(typeof(SboServerType), "SboServer_" + Get("ServerType")),
                CompanyDBSchema = new TordeniaDbSchema { SchemaName = Get("CompanyDB") }
            };
            DbCultureInfo = new CultureInfo(Get("DBCultureInfo") ?? "en-US");
            m_connection = new MySqlConnection(new MySqlConnectionStringBuilder
            {
                Server = Get("Server"),
                Database = Get("CompanyDB"),
                UserID = Get("DbUserName"),
                Password = Get("DbPassword")
            }.ConnectionString);
            DbTool = new DbTool(this);
        }

        public TordeniaConnectionString ConnectionStringObject { get; }
        public CultureInfo DbCultureInfo { get; }
        public DbTool DbTool { get; }

        /// <summary> Opened inside a TransactionScope, the connection takes part in it. </summary>
        public static TransactionScope GetNewTransactionScope()
        {
            return new TransactionScope();
        }

        public void Open()
        {
            m_connection.Open();
            Execute("SET SESSION sql_mode = CONCAT(@@sql_mode, ',ANSI_QUOTES,NO_BACKSLASH_ESCAPES')");
        }

        public void Dispose()
        {
            m_connection.Dispose();
        }

        /// <summary> Runs a query whose values are bound as @p0, @p1, ... </summary>
        internal ISboRecordset Query(string sql, params object[] values)
        {
            using (MySqlCommand command = Command(sql, values))
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                return new SboRecordset(reader);
            }
        }

        internal void Execute(string sql, params object[] values)
        {
            using (MySqlCommand command = Command(sql, values))
            {
                command.ExecuteNonQuery();
            }
        }

        private MySqlCommand Command(string sql, object[] values)
        {
            MySqlCommand command = new MySqlCommand(sql, m_connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }
    }

    public class SboConnection : TordeniaDbConnection
    {
        public SboConnection(string connectionString) : base(connectionString)
        {
        }
    }

    public class TordeniaDbConnectionHana : TordeniaDbConnection
    {
        public TordeniaDbConnectionHana(string connectionString) : base(connectionString)
        {
        }
    }

    public class TordeniaDbConnectionSql : TordeniaDbConnection
    {
        public TordeniaDbConnectionSql(string connectionString) : base(connectionString)
        {
        }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Utilities
{
    public interface ISboRecordset : IDisposable
    {
        bool EoF { get; }
        int RecordCount { get; }
        void MoveNext();
        T GetTypedValue<T>(string name);
        T GetTypedValue<T>(int index);
    }

    /// <summary> All rows of a result, read at once; NULL reads as the type's default. </summary>
    internal class SboRecordset : ISboRecordset
    {
        private readonly List<string> m_names = new List<string>();
        private readonly List<object[]> m_rows = new List<object[]>();
        private int m_position;

        internal SboRecordset(DbDataReader reader)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                m_names.Add(reader.GetName(i));
            }
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                m_rows.Add(row);
            }
        }

        public bool EoF => m_position >= m_rows.Count;
        public int RecordCount => m_rows.Count;

        public void MoveNext()
        {
            m_position++;
        }

        public T GetTypedValue<T>(string name)
        {
            return GetTypedValue<T>(m_names.IndexOf(name));
        }

        public T GetTypedValue<T>(int index)
        {
            object value = m_rows[m_position][index];
            if (value is DBNull)
            {
                return default(T);
            }
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
        }
    }

    public static class SboRecordsetHelper
    {
        public static ISboRecordset RunQuery(ILog log, string query, TordeniaDbConnection conn)
        {
            log.Debug(query);
            return conn.Query(query);
        }

        public static void RunQueryNoReturn(ILog log, string query, TordeniaDbConnection conn)
        {
            log.Debug(query);
            conn.Execute(query);
        }

        public static void RunSqlScript(ILog log, string script, TordeniaDbConnection conn)
        {
            RunQueryNoReturn(log, script, conn);
        }
    }
}

namespace Fensanix.Foundation.Data.SqlClient
{
    public static class SqlCommandHelper
    {
        /// <summary> The value as an SQL literal: quotes doubled, NULL for null. </summary>
        public static string FormatAndEscapeColumnValue(object value, CultureInfo culture)
        {
            if (value == null)
            {
                return "NULL";
            }
            if (value is string text)
            {
                return "'" + text.Replace("'", "''") + "'";
            }
            return Convert.ToString(value, culture);
        }

        public static string EscapeColumnName(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}

namespace Fensanix.Foundation.Data.DbClient
{
    public class DbTool
    {
        public enum TableParts
        {
            All
        }

        private readonly TordeniaDbConnection m_connection;

        internal DbTool(TordeniaDbConnection connection)
        {
            m_connection = connection;
        }

        public CultureInfo CultureInfo => m_connection.DbCultureInfo;

        public DbQueryBuilder GetQueryBuilder()
        {
            return new DbQueryBuilder();
        }

        /// <summary>
        /// Creates the table of the type's TableDefXml, with the columns of the table it inherits
        /// first, or adds the columns that an existing table lacks.
        /// </summary>
        public void CreateUpdateTableNotInTransaction(Type tableType, TableParts parts)
        {
            string name = (string)TableDef(tableType).Attribute("name");
            HashSet<string> existing = new HashSet<string>();
            using (ISboRecordset rs = m_connection.Query("SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @p0", name))
            {
                for (; !rs.EoF; rs.MoveNext())
                {
                    existing.Add(rs.GetTypedValue<string>(0));
                }
            }

            List<XElement> columns = ColumnsOf(tableType).ToList();
            if (existing.Count == 0)
            {
                m_connection.Execute("CREATE TABLE " + SqlCommandHelper.EscapeColumnName(name) + " (" + string.Join(", ", columns.Select(ColumnSql)) + ")");
                return;
            }
            foreach (XElement column in columns.Where(c => !existing.Contains((string)c.Attribute("name"))))
            {
                m_connection.Execute("ALTER TABLE " + SqlCommandHelper.EscapeColumnName(name) + " ADD COLUMN " + ColumnSql(column));
            }
        }

        public void CreateUpdateView(string name, string selectScript)
        {
            m_connection.Execute("CREATE OR REPLACE VIEW " + SqlCommandHelper.EscapeColumnName(name) + " AS " + selectScript);
        }

        private static XElement TableDef(Type tableType)
        {
            return XElement.Parse((string)tableType.GetField("TableDefXml").GetValue(null));
        }

        private static IEnumerable<XElement> ColumnsOf(Type tableType)
        {
            XElement table = TableDef(tableType);
            IEnumerable<XElement> inherited = table.Element("inherits") == null
                ? Enumerable.Empty<XElement>()
                : ColumnsOf((Type)tableType.GetField("InheritedType").GetValue(null));
            return inherited.Concat(table.Elements("columnDef"));
        }

        private static string ColumnSql(XElement column)
        {
            string type = (string)column.Attribute("type");
            if (type == "NVARCHAR")
            {
                type = "VARCHAR(" + (string)column.Attribute("length") + ")";
            }
            else if (type == "TIMESTAMP")
            {
                type = "DATETIME";
            }
            return SqlCommandHelper.EscapeColumnName((string)column.Attribute("name")) + " " + type +
                   ((bool?)column.Attribute("key") == true ? " NOT NULL PRIMARY KEY" : "");
        }
    }

    /// <summary> Fluent SQL text; ToString() is the statement. </summary>
    public class DbQueryBuilder
    {
        private readonly StringBuilder m_sql = new StringBuilder();

        public DbQueryBuilder Select => Append("SELECT ");
        public DbQueryBuilder InsertInto => Append("INSERT INTO ");
        public DbQueryBuilder Values => Append(" VALUES ");
        public DbQueryBuilder From => Append(" FROM ");
        public DbQueryBuilder Join => Append(" JOIN ");
        public DbQueryBuilder On => Append(" ON ");
        public DbQueryBuilder Where => Append(" WHERE ");
        public DbQueryBuilder Eq => Append(" = ");
        public DbQueryBuilder GtEq => Append(" >= ");
        public DbQueryBuilder Comma => Append(", ");
        public DbQueryBuilder CRLF => Append(Environment.NewLine);

        public DbQueryBuilder EscTableName(string tableName) => Append(SqlCommandHelper.EscapeColumnName(tableName));
        public DbQueryBuilder EscColumnName(string columnName) => Append(SqlCommandHelper.EscapeColumnName(columnName));
        public DbQueryBuilder EscTableColumnName(string tableName, string columnName) => EscTableName(tableName).Append(".").EscColumnName(columnName);

        public DbQueryBuilder Append(string text)
        {
            m_sql.Append(text);
            return this;
        }

        public DbQueryBuilder AppendFormat(string format, params object[] args)
        {
            m_sql.AppendFormat(format, args);
            return this;
        }

        public override string ToString()
        {
            return m_sql.ToString();
        }
    }
}

namespace Fensanix.Foundation.Data.RestApiClient
{
    public enum RestMethodType
    {
        POST
    }

    public enum RestApiSerializationType
    {
        JSON
    }

    public class RestApiResponse<T>
    {
        public string ResponseString { get; set; }
        public HttpStatusCode ResponseHttpStatus { get; set; }
        public T ResponseObject { get; set; }
    }

    public static class RestJsonSerializer
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static T JsonDeserialize<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
    }

    /// <summary> Sends the request as JSON to the client's URL followed by the action. </summary>
    public class RestApiCient
    {
        private static readonly HttpClient s_httpClient = new HttpClient();
        private readonly string m_url;

        public RestApiCient(string url)
        {
            m_url = url;
        }

        public RestApiResponse<TResponse> DoAction<TRequest, TResponse>(RestMethodType method, string action, TRequest request, RestApiSerializationType serializationType)
        {
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method.ToString()), m_url + action)
            {
                Content = new StringContent(JsonSerializer.Serialize(request, RestJsonSerializer.Options), Encoding.UTF8, "application/json")
            };
            using (HttpResponseMessage httpResponse = s_httpClient.Send(message))
            using (StreamReader reader = new StreamReader(httpResponse.Content.ReadAsStream()))
            {
                RestApiResponse<TResponse> response = new RestApiResponse<TResponse>();
                response.ResponseHttpStatus = httpResponse.StatusCode;
                response.ResponseString = reader.ReadToEnd();
                response.ResponseObject = RestJsonSerializer.JsonDeserialize<TResponse>(response.ResponseString);
                return response;
            }
        }
    }
}
