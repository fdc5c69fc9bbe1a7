using System;
using System.IO;
using System.Reflection;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solvitix.Tests
{
    /// <summary>
    /// Databases of their own on the MariaDB stand-in (stubs/db/start), made from the host's schema;
    /// the shared one has had AddUpdateScript run on it once.
    /// </summary>
    internal static class Db
    {
        public const string Shared = "solvitix_test";
        private static bool s_sharedInstalled;

        public static string ConnectionString(string database)
        {
            return "Server=127.0.0.1;CompanyDB=" + database + ";DbUserName=tordenia;DbPassword=tordenia;ServerType=HANADB;DBCultureInfo=en-US";
        }

        public static void Create(string database)
        {
            Exec(null, "DROP DATABASE IF EXISTS " + database + "; CREATE DATABASE " + database);
            Exec(database, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
        }

        /// <summary> Runs AddUpdateScript's own Main against the database. </summary>
        public static void Install(string database)
        {
            MethodInfo main = Assembly.Load("AddUpdateScript").GetType("AddUpdateScript.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            main.Invoke(null, new object[] { new[] { ConnectionString(database) } });
        }

        /// <summary> The shared database, installed, with no item data and SNCONTR set to NOV_DSNC. </summary>
        public static string Reset()
        {
            if (!s_sharedInstalled)
            {
                Create(Shared);
                Install(Shared);
                s_sharedInstalled = true;
            }
            Exec(Shared, "DELETE FROM OITM; DELETE FROM TORDENIA_ITRI; DELETE FROM TORDENIA_SENU; DELETE FROM TORDENIA_STOCK; DELETE FROM TORDENIA_NOV_MOTO;" +
                         " UPDATE TORDENIA_EXPA SET Value = NULL; UPDATE TORDENIA_PROP SET ExtensionCode = 'NOV_DSNC'");
            return ConnectionString(Shared);
        }

        /// <summary> Runs SQL whose values are bound as @p0, @p1, ...; returns the first value of the result. </summary>
        public static object Exec(string database, string sql, params object[] values)
        {
            using (MySqlConnection conn = new MySqlConnection("Server=127.0.0.1;User ID=tordenia;Password=tordenia;Database=" + database))
            using (MySqlCommand command = new MySqlCommand(sql, conn))
            {
                conn.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                return command.ExecuteScalar();
            }
        }
    }
}
