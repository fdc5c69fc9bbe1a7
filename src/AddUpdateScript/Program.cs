/*
 * Sets up database objects for a serial number controller extension, then exits. Main can replace
 * the connection string with its first argument and then calls Execute. Execute registers the
 * extension and its parameters inside a transaction scope. Afterwards, on a second connection, it
 * creates or updates a token table and a view. The view's SQL is read from a resource embedded in
 * the assembly of SboCommands and rewritten by PreprocessSqlScript for the connected server type.
 * The other helpers mostly share one pattern: fetch a record by key, create it when absent, set
 * its fields, then add or update it and dispose it.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Transactions;
using Fensanix.Foundation.Data.DbClient;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Providers.Generics;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Reflection;
using Fensanix.Foundation.Resources;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Sbo.Logex.Solvitix;
using Fensanix.Sbo.Logex.Solvitix.BusinessObjects.Definitions.Tables;
using Fensanix.Sbo.Logex.Solvitix.Generators.SerialNumberController;

namespace AddUpdateScript
{
    class Program
    {
        #region Constants
        /// <summary>
        /// Default connection string for both connections that Execute opens; it is used only when
        /// no command-line argument is given.
        /// </summary>
        static string CONNECTION_STRING = "Server=sapserver.example;CompanyDB=SBODemo_US_64;ExtraDb=TORDENIA_SBODemo_US_64;UseTrusted=False;DbUserName=sa;DbPassword=<db-password>;UserName=manager;Password=<password>;Pooling=True;MinPoolSize=2;MaxPoolSize=10;ServerType=MSSQL2008;DBCultureInfo=en-US;LicenseServer=localhost:30000";
        #endregion Constants

        #region Private Statics
        /// <summary>
        /// Logger named after the declaring type; Main uses it for failures, and the script helpers
        /// pass it to RunSqlScript.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Assembly that holds the embedded SQL scripts, found through the SboCommands type so that
        /// no assembly name is needed.
        /// </summary>
        private static readonly Assembly s_solvitixAssembly = typeof(SboCommands).Assembly;
        #endregion Private Statics

        #region Private Statics
        /// <summary>
        /// Manifest resource prefix; appending a relative name such as
        /// "Views.TORDENIA_SERIAL_NUMBER_VIEW.sql" gives the full resource name.
        /// </summary>
        private static string LOCATION_SCRIPTS = "Fensanix.Sbo.Logex.Solvitix.Scripts.";
        #endregion Private Statics

        #region Main Methods
        static void Main(string[] args)
        {
            try
            {
                // Sends log output at WARN level and above to the console, so errors caught below
                // become visible.
                LogProvider.SetConsoleAppender("WARN");
                // The first argument replaces the whole connection string, not part of it; any
                // further arguments are ignored.
                if (args.Length > 0) CONNECTION_STRING = args[0];
                Execute();
            }
            catch (Exception ex)
            {
                // Every exception from setup ends here and is logged with an empty message, so
                // Main still reaches the debugger pause below.
                s_log.Error("", ex);
            }


            if (Debugger.IsAttached)
            {
                // Keep the console window open during debug ONLY!
                Console.WriteLine("Press <Enter>");
                Console.ReadLine();
            }
        }
        #endregion Main Methods

        #region Private Statics
        private static void Execute()
        {
            // Extension registration runs inside this scope; if anything throws before Complete,
            // disposing the scope rolls back any work enlisted in it.
            using (TransactionScope transscope = TordeniaDbConnection.GetNewTransactionScope())
            {
                using (SboConnection conn = new SboConnection(CONNECTION_STRING))
                {
                    conn.Open();
                    Console.WriteLine("Connection is open to database");
                    Console.WriteLine("Creating UDFs");

                    Console.WriteLine("Creating Generators");
                    CreateUpdateExtensionsForSerialNumberController(conn);
                }
                // Reached only when the registration above did not throw, so the scope commits
                // only a fully successful run.
                transscope.Complete();
            }
            // Second connection, opened after the transaction scope is disposed, so the table and
            // view work below runs outside that transaction.
            using (TordeniaDbConnectionHana conn = new TordeniaDbConnectionHana(CONNECTION_STRING))
            {
                conn.Open();
                Console.WriteLine("Connection is open to database");
                Console.WriteLine("Creating tables");
                // Builds the table from the type's definition, with all table parts requested.
                conn.DbTool.CreateUpdateTableNotInTransaction(typeof(TordeniaMovilitasTokenNOVTable), DbTool.TableParts.All);
                // The view SQL is preprocessed before creation, so server-specific blocks and HANA
                // renames are applied. The view name matches the default of the NOV_SCV parameter
                // registered by CreateUpdateExtensionsForSerialNumberController.
                conn.DbTool.CreateUpdateView("TORDENIA_SERIAL_NUMBER_VIEW", PreprocessSqlScript(ResourceHelper.ReadResourceContentAsString(s_solvitixAssembly, LOCATION_SCRIPTS + "Views.TORDENIA_SERIAL_NUMBER_VIEW.sql"), conn));
            }
            Console.WriteLine("Done ...");

        }

        /// <summary>
        /// Registers extension NOV_DSNC for SerialNumberControllerSolvitix, followed by its
        /// settings. Each setting key is "NOV_DSNC." plus a short code, and the same short code is
        /// passed again as an argument. Boolean settings default to "False", the text of
        /// false.ToString(). Text settings default to an empty string, except the view name.
        /// </summary>
        private static void CreateUpdateExtensionsForSerialNumberController(SboConnection conn)
        {
            TordeniaDbVersionUpdaterProvider provider = new TordeniaDbVersionUpdaterProvider(conn);
            provider.AddUpdateExtension("NOV_DSNC", "Solvitix - Serial number controller", typeof(SerialNumberControllerSolvitix), "SNCONTR");
            provider.AddUpdateExtensionParameter("NOV_DSNC.SC-ALBS", "Ask for dest. loc. before entering serial numbers? (Y/N)", "NOV_DSNC", "CONVBOOL", false.ToString(), "SC-ALBS", "General");
            provider.AddUpdateExtensionParameter("NOV_DSNC.SC-AIUC", "Always entering serial numbers in uppercase? (Y/N)", "NOV_DSNC", "CONVBOOL", false.ToString(), "SC-AIUC", "General");
            provider.AddUpdateExtensionParameter("NOV_DSNC.SC-WSSP", "Picking: Warn when serial number has been sent in the past? (Y/N)", "NOV_DSNC", "CONVBOOL", false.ToString(), "SC-WSSP", "General");
            // The default value is the view that Execute creates, so the extension points at that
            // view unless someone changes this setting.
            provider.AddUpdateExtensionParameter("NOV_DSNC.NOV_SCV", "General - View name", "NOV_DSNC", "CONVSTR", "TORDENIA_SERIAL_NUMBER_VIEW", "NOV_SCV", "Movilitas API");
            provider.AddUpdateExtensionParameter("NOV_DSNC.NOV_SURL", "Verify single pack - URL", "NOV_DSNC", "CONVSTR", "", "NOV_SURL", "Movilitas API");
            provider.AddUpdateExtensionParameter("NOV_DSNC.NOV_AURL", "Authentication - URL", "NOV_DSNC", "CONVSTR", "", "NOV_AURL", "Movilitas API");
            provider.AddUpdateExtensionParameter("NOV_DSNC.NOV_AKEY", "Authentication - API key", "NOV_DSNC", "CONVSTR", "", "NOV_AKEY", "Movilitas API");
            provider.AddUpdateExtensionParameter("NOV_DSNC.NOV_ASEC", "Authentication - API secret", "NOV_DSNC", "CONVSTR", "", "NOV_ASEC", "Movilitas API");
            provider.AddUpdateExtensionParameter("NOV_DSNC.NOV_SWHS", "General - Warehouse id", "NOV_DSNC", "CONVSTR", "", "NOV_SWHS", "Movilitas API");
            provider.AddUpdateExtensionParameter("NOV_DSNC.NOV_LANG", "Verify single pack - language", "NOV_DSNC", "CONVSTR", "", "NOV_LANG", "Movilitas API");
            provider.AddUpdateExtensionParameter("NOV_DSNC.NOV_PCS", "Verify single pack - product code scheme", "NOV_DSNC", "CONVSTR", "", "NOV_PCS", "Movilitas API");
            provider.AddUpdateExtensionParameter("NOV_DSNC.NOV_SCK", "Verify single pack - Channel key", "NOV_DSNC", "CONVSTR", "", "NOV_SCK", "Movilitas API");
        }

        /// <summary>
        /// Upsert by code: loads the extension and, when none exists, creates a new object and sets
        /// its Code. Name, type code and type string are set on both paths. The object is disposed
        /// in finally even if adding or updating throws.
        /// </summary>
        private static void AddUpdateExtension(string code, string name, Type type, string extensionTypeCode, TordeniaDbConnectionSql conn)
        {
            TordeniaExtensionProvider provider = new TordeniaExtensionProvider(conn);
            TordeniaExtension bo = null;
            try
            {
                bool isNewBO = false;
                bo = provider.GetBO(code);
                if (bo == null)
                {
                    isNewBO = true;
                    bo = provider.GetNewBO();
                    bo.Code = code;
                }
                bo.Name = name;
                bo.ExtensionTypeCode = extensionTypeCode;
                // Stores the type as the string the helper builds from it, not as a Type object.
                bo.Type = ReflectionHelper.GetTypeAndAssemblyName(type);
                if (isNewBO)
                    provider.AddBO(bo);
                else
                    provider.UpdateBO(bo, false, false);
            }
            finally
            {
                bo?.Dispose();
            }
        }

        private static void AddUpdateWorkflowScript(string executionType, string name, string sourceFilePath, TordeniaDbConnectionSql sqlConn)
        {
            // Looks up an existing workflow by name. A null result means a new script record is
            // inserted below.
            TordeniaWorkflow workflow = new TordeniaWorkflowProvider(sqlConn).GetWorkflowByName(name);
            TordeniaWorkflowScriptProvider prov = new TordeniaWorkflowScriptProvider(sqlConn);
            TordeniaWorkflowScript scr = null;

            // A new script is added first and then given its execution type and compiled source
            // below. An existing workflow is updated only when its object type is TORDENIA_WFSC.
            if (workflow == null)
            {
                //Insert
                scr = prov.GetNewBO();
                scr.Name = name;
                prov.AddBO(scr);
            }
            else if (workflow.ObjType == "TORDENIA_WFSC")
            {
                // The workflow's InternalKey serves as the key of the script record.
                scr = prov.GetBO(workflow.InternalKey);
            }

            // When a workflow exists but its object type is not TORDENIA_WFSC, scr stays null and
            // the method returns without any change or error.
            if (scr != null)
            {
                //Update
                scr.ExecutionType = executionType;
                prov.UpdateSourceFromFileAndCompile(scr, sourceFilePath, sqlConn);
            }
        }

        private static void RunTableSqlScript(string tableScript, TordeniaDbConnection conn)
        {
            // Reads the script from the "Tables." resource folder and runs it unchanged, without
            // PreprocessSqlScript, so any DB markers in it stay as they are.
            string query = ResourceHelper.ReadResourceContentAsString(Assembly.GetAssembly(typeof(SboCommands)), "Fensanix.Sbo.Logex.Solvitix.Scripts.Tables." + tableScript);
            SboRecordsetHelper.RunSqlScript(s_log, query, conn);
        }

        /// <summary>
        /// Passes all given types to the provider in one call.
        /// </summary>
        private static void AddUpdateUserFieldsNotInTransaction(SboConnection conn, params Type[] types)
        {
            SboUserFieldMDProvider provider = new SboUserFieldMDProvider(conn);
            provider.AddUpdateUserFields(types);
        }

        /// <summary>
        /// Upsert by code, like AddUpdateExtension. Code and Name are set on both paths, and Locked
        /// is forced to true on every run. The object is disposed and cleared in finally.
        /// </summary>
        private static void AddUpdateReportType(SboConnection conn, string code, string name)
        {
            TordeniaReportType bo = null;
            try
            {
                TordeniaReportTypeProvider repTypeProv = new TordeniaReportTypeProvider(conn);
                bo = repTypeProv.GetBO(code);
                bool newBO;
                if (bo == null)
                {
                    bo = repTypeProv.GetNewBO();
                    newBO = true;
                }
                else
                {
                    newBO = false;
                }
                bo.Name = name;
                bo.Code = code;
                bo.Locked = true;
                if (newBO)
                {
                    repTypeProv.AddBO(bo);
                }
                else
                {
                    repTypeProv.UpdateBO(bo, false, false);
                }
            }
            finally
            {
                if (bo != null)
                {
                    bo.Dispose();
                    bo = null;
                }
            }
        }

        private static void RunStoredProcedureSqlScript(string spScript, TordeniaDbConnection conn)
        {
            // Same as RunTableSqlScript, but reads from the "StoredProcedures." resource folder.
            string query = ResourceHelper.ReadResourceContentAsString(Assembly.GetAssembly(typeof(SboCommands)), "Fensanix.Sbo.Logex.Solvitix.Scripts.StoredProcedures." + spScript);
            SboRecordsetHelper.RunSqlScript(s_log, query, conn);
        }

        private static string PreprocessSqlScript(string query, TordeniaDbConnection conn)
        {
            string pDbType;

            if (conn.ConnectionStringObject.ServerType == SboServerType.SboServer_HANADB)
            {
                pDbType = "HANA";
                query = query.Replace("{DB-SCHEMA}", "\"" + conn.ConnectionStringObject.CompanyDBSchema.SchemaName + "\"");
            }
            else
            {
                pDbType = "MSSQL";
            }

            const string pStartL = "--<?DB:";
            const string pEndL = "--?>";
            // Example on HANA: "--<?DB:MSSQL x--?>" compares the four characters "MSSQ" with
            // "HANA", so the block is dropped. On MSSQL the five characters "MSSQL" match, so " x"
            // is kept.
            int pStart2 = query.IndexOf(pStartL);
            while (pStart2 >= 0)
            {
                int pEnd2 = query.IndexOf(pEndL, pStart2);
                if (pEnd2 < 0)
                {
                    // A start marker without a later end marker stops processing, so it and all
                    // text after it stay unchanged.
                    break;
                }

                if (query.Substring(pStart2 + pStartL.Length, pDbType.Length) == pDbType)
                {
                    query = query.Substring(0, pStart2) +
                            query.Substring(pStart2 + pStartL.Length + pDbType.Length, pEnd2 - pStart2 - pStartL.Length - pDbType.Length) +
                            query.Substring(pEnd2 + pEndL.Length);
                    // Moves the end position back by the length of the removed start marker, so the
                    // next search starts right after the kept text.
                    pEnd2 -= pStartL.Length + pDbType.Length;
                }
                else
                {
                    query = query.Substring(0, pStart2) +
                            query.Substring(pEnd2 + pEndL.Length);
                    // The removed block's text is gone, so the next search resumes at the position
                    // where the block began.
                    pEnd2 = pStart2;
                }
                pStart2 = query.IndexOf(pStartL, pEnd2);
            }

            if (conn.ConnectionStringObject.ServerType == SboServerType.SboServer_HANADB)
            {
                int pPosition = query.IndexOf("ISNULL(", StringComparison.OrdinalIgnoreCase);
                while (pPosition >= 0)
                {
                    int pPosition2 = pPosition + "ISNULL(".Length;
                    // "IFNULL(" has the same length as "ISNULL(", so the following indexes stay
                    // valid and the search resumes right after the replaced token. The match
                    // ignores case.
                    query = query.Substring(0, pPosition) + "IFNULL(" + query.Substring(pPosition2);
                    pPosition = query.IndexOf("ISNULL(", pPosition2, StringComparison.OrdinalIgnoreCase);
                }

                pPosition = query.IndexOf("@");
                while (pPosition >= 0)
                {
                    // Renames "@Code" to "p_Code" but leaves quoted names and "@@ROWCOUNT" alone,
                    // because there the second '@' is not a letter.
                    if (query[pPosition - 1] != '"' && Char.IsLetter(query[pPosition + 1]))
                    {
                        query = query.Substring(0, pPosition) + "p_" + query.Substring(pPosition + 1);
                    }
                    // Moving two places on skips the inserted "p_" after a rename, or the
                    // character after an '@' that was left as is.
                    pPosition = query.IndexOf("@", pPosition + 2);
                }
            }

            return query;
        }
        #endregion Private Statics
    }
}
