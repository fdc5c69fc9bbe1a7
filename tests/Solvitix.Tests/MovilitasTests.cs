/*
 * Sends serial numbers of item MED through the serial number provider to the in-process Movilitas
 * replacement and checks the messages that come back. Before each test, the shared database is
 * cleared, MED is added with batch LOT-A, and the NOV_ parameters are pointed at the replacement.
 * Receive gives null when the provider returns null, and each test treats that as allowed. The
 * tests also count rows in TORDENIA_NOV_MOTO to see when a token was fetched and stored.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Solvitix.Providers;
using Xunit;

namespace Solvitix.Tests
{
    /// <summary>
    /// Pack verification (J2) through the provider and its controller, against the Movilitas
    /// replacement started in this process on loopback with its own packs.csv.
    /// </summary>
    public class MovilitasTests
    {
        /// <summary>
        /// This field is static because xUnit builds a new instance for each test, and it makes all
        /// tests share one replacement per process.
        /// </summary>
        private static string s_url;
        /// <summary>
        /// Field initializers run before the constructor, so the inserts and parameter changes
        /// below land on a freshly cleared database.
        /// </summary>
        private readonly string m_connectionString = Db.Reset();

        public MovilitasTests()
        {
            string url = StartReplacement();
            Db.Exec(Db.Shared, "INSERT INTO OITM (ItemCode, CodeBars, ManSerNum) VALUES ('MED', '05012345678900', 'Y');" +
                               " INSERT INTO TORDENIA_ITRI (InternalKey, ItemCode, BatchNumber, BestBeforeDate) VALUES (1, 'MED', 'LOT-A', '2027-12-31')");
            SetParameter("NOV_AURL", url + "/auth");
            SetParameter("NOV_SURL", url + "/verify");
            SetParameter("NOV_AKEY", "test-key");
            SetParameter("NOV_ASEC", "test-secret");
            SetParameter("NOV_SCK", "test-channel");
        }

        [Fact]
        public void AnActivePackOfASerialManagedItemIsVerified()
        {
            // The stored token's ExpiresOn is in the future, so a later call can reuse it.
            Assert.Null(Receive("P1001"));
            Assert.Equal(1L, Db.Exec(Db.Shared, "SELECT COUNT(*) FROM TORDENIA_NOV_MOTO WHERE ExpiresOn > NOW()"));
        }

        [Fact]
        public void AWrongSecretAndARejectedPackAreReported()
        {
            SetParameter("NOV_ASEC", "wrong");
            // The replacement rejects the secret, and the provider reports this as no
            // authorization.
            Assert.Equal(new[] { "No authorization Movilitas API" }, Receive("P1001"));

            SetParameter("NOV_ASEC", "test-secret");
            Assert.Equal(new[] { "Pack is DECOMMISSIONED" }, Receive("P1003"));
        }

        [Fact]
        public void ABatchWithoutABestBeforeDateIsStillAskedAbout()
        {
            // A NULL best-before date does not stop the call: the error comes from the
            // replacement's batch and expiry check.
            Db.Exec(Db.Shared, "UPDATE TORDENIA_ITRI SET BestBeforeDate = NULL");

            Assert.Equal(new[] { "Batch or expiry date does not match the pack" }, Receive("P1001"));
        }

        [Fact]
        public void AnItemOutsideTheViewMakesNoCall()
        {
            // A wrong secret would give an error if a call were made. With ManSerNum 'N', MED
            // leaves the view, so the null result shows that no call was made.
            SetParameter("NOV_ASEC", "wrong");
            Db.Exec(Db.Shared, "UPDATE OITM SET ManSerNum = 'N'");

            Assert.Null(Receive("P1001"));
        }

        [Fact]
        public void TheStoredTokenIsReusedUntilItExpires()
        {
            Receive("P1001");
            // The second serial is checked with the token stored by the first call, so the count
            // of tokens stays at 1.
            Assert.Null(Receive("P1002"));
            Assert.Equal(1L, Db.Exec(Db.Shared, "SELECT COUNT(*) FROM TORDENIA_NOV_MOTO"));

            // Backdating the expiry forces a new authentication, which adds a second token row.
            Db.Exec(Db.Shared, "UPDATE TORDENIA_NOV_MOTO SET ExpiresOn = NOW() - INTERVAL 1 MINUTE");
            Assert.Null(Receive("P1001"));
            Assert.Equal(2L, Db.Exec(Db.Shared, "SELECT COUNT(*) FROM TORDENIA_NOV_MOTO"));
        }

        private string[] Receive(string serialNumber)
        {
            using (SboConnection conn = new SboConnection(m_connectionString))
            {
                conn.Open();
                return new TordeniaSerialNumberSolvitixProvider(conn).IsSerialNumberAllowed("20", null, null, new Collection<string> { serialNumber }, 1, null,
                    null, null, null, null, null, null, "MED", null, null, null, true)?.Select(e => e.Message).ToArray();
            }
        }

        private static void SetParameter(string parameterCode, string value)
        {
            // @p0 is the parameter code and @p1 the value; the update changes every row with that
            // ParameterCode.
            Db.Exec(Db.Shared, "UPDATE TORDENIA_EXPA SET Value = @p1 WHERE ParameterCode = @p0", parameterCode, value);
        }

        /// <summary> Starts the replacement's own Main once, on a free loopback port. </summary>
        private static string StartReplacement()
        {
            if (s_url == null)
            {
                // Port 0 makes the OS choose a free port. The listener is stopped right away so
                // that the replacement can bind to that port.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                string[] args = { "--urls", "http://127.0.0.1:" + port, "--ApiKey", "test-key", "--ApiSecret", "test-secret", "--ChannelKey", "test-channel",
                                  "--Logging:LogLevel:Default", "Warning" };
                // The arguments reach the replacement's configuration the way command-line
                // switches would. A background thread does not keep the test process alive.
                new Thread(() => Assembly.Load("MovilitasApi").EntryPoint.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
                // The loop waits up to 100 × 100 ms, about 10 s, and then goes on whether or not
                // the server is listening.
                for (int i = 0; i < 100 && !Listening(port); i++)
                {
                    Thread.Sleep(100);
                }
                s_url = "http://127.0.0.1:" + port;
            }
            return s_url;
        }

        private static bool Listening(int port)
        {
            try
            {
                // The connect succeeds only once the replacement is listening; before that it
                // throws SocketException.
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
