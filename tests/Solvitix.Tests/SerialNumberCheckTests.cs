/*
 * Tests the provider's receipt and move checks against a database that is reset for each test and
 * seeded with item PUMP, its format, two batches and two stock rows. Tests add serial rows through
 * Serial, then call Receive or Move. Each of these opens its own connection, and Codes turns the
 * errors into sorted "code:value" strings, so null means no errors.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using Fensanix.Foundation;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Data.Generators.SerialNumberController;
using Fensanix.Sbo.Logex.Solvitix.Providers;
using Xunit;

namespace Solvitix.Tests
{
    /// <summary> Receipt (J3) and existing-stock (J4) checks, through the provider as the example calls it. </summary>
    public class SerialNumberCheckTests
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the inserts below always land in
        /// the freshly reset database.
        /// </summary>
        private readonly string m_connectionString = Db.Reset();

        public SerialNumberCheckTests()
        {
            // Batch key 1 holds 3 on LUID 7 and 5 on LUID 8, and the Move tests depend on these
            // quantities.
            Db.Exec(Db.Shared, "INSERT INTO OITM (ItemCode, ManSerNum, SerialNumberFormat, TrackLocationSerialNumber) VALUES ('PUMP', 'N', '^P[0-9]{4}$', 'Y');" +
                               " INSERT INTO TORDENIA_ITRI (InternalKey, ItemCode, BatchNumber) VALUES (1, 'PUMP', 'LOT-1'), (2, 'PUMP', 'LOT-2');" +
                               " INSERT INTO TORDENIA_STOCK (ItemCode, ItriKey, LUID, Quantity) VALUES ('PUMP', 1, 7, 3), ('PUMP', 1, 8, 5)");
        }

        [Fact]
        public void ReceivingNewSerialNumbersIsAllowed()
        {
            // Both values match ^P[0-9]{4}$ and have no serial rows.
            Assert.Null(Receive("20", "P0001", "P0002"));
        }

        [Fact]
        public void MovingSerialNumbersIntoFreeSlotsOfStockIsAllowed()
        {
            // Three serials fill exactly the 3 units on LUID 7.
            Assert.Null(Move(7, "P0001", "P0002", "P0003"));
        }

        [Fact]
        public void ReceivingRejectsFormatReservationsOtherBatchesStockAndLinkedDocuments()
        {
            // Each of these rows gives one kind of conflict: a reservation with an object type and
            // entry, status F, in stock in batch 2, in stock in batch 1, and a base entry.
            Serial("P0010", 1, 'N', "R", "17", 5, null);
            Serial("P0011", 1, 'N', "F", null, null, null);
            Serial("P0012", 2, 'Y', null, null, null, null);
            Serial("P0013", 1, 'Y', null, null, null, null);
            Serial("P0014", 1, 'N', null, null, null, 99);

            // The results are sorted as strings, so they follow the code and not the input order.
            // X1 fails the item's format.
            Assert.Equal(new[] { "2012:P0014", "2013:X1", "2014:P0010", "2015:P0011", "2016:P0012", "2018:P0013" },
                Receive("22", "X1", "P0010", "P0011", "P0012", "P0013", "P0014"));
        }

        [Fact]
        public void OnlyGoodsReceiptsAreChecked()
        {
            // Object type 67 returns null even for X1, which fails the format, while 20 reports
            // it.
            Assert.Null(Receive("67", "X1"));
            Assert.Equal(new[] { "2013:X1" }, Receive("20", "X1"));
        }

        [Fact]
        public void MovingRejectsOtherLuidsAndMoreSerialNumbersThanFreeSlotsOfItemOrLuid()
        {
            // P0001 is already in stock on LUID 8.
            Serial("P0001", 1, 'Y', null, null, null, null, 8);

            Assert.Equal(new[] { "2017:P0001" }, Move(7, "P0001"));
            // Four serials exceed the 3 units on LUID 7, and the quoted value is the LUID.
            Assert.Equal(new[] { "2019:7" }, Move(7, "P0002", "P0003", "P0004", "P0005"));
            // Eight serials also exceed the item-wide limit. An empty value after the colon means
            // the message held no quoted text or empty quotes.
            Assert.Equal(new[] { "2019:", "2019:7" }, Move(7, "P0002", "P0003", "P0004", "P0005", "P0006", "P0007", "P0008", "P0009"));
        }

        [Fact]
        public void NoControllerOnSNCONTRSkipsTheController()
        {
            // A serial-managed item with no Movilitas URL: the controller would fail on it.
            Db.Exec(Db.Shared, "UPDATE OITM SET ManSerNum = 'Y', CodeBars = '0501'; UPDATE TORDENIA_PROP SET ExtensionCode = NULL");

            Assert.Null(Receive("20", "P0001"));
        }

        private static void Serial(string serialNumber, int itriKey, char inStock, string status, string reservedObjType, int? reservedDocEntry, int? baseEntry, int? luid = null)
        {
            // BaseType is always '20' and ItemCode always PUMP. inStock is passed as a
            // one-character string.
            Db.Exec(Db.Shared, "INSERT INTO TORDENIA_SENU (ItemCode, SerialNumber, ItriKey, InStock, Status, ReservedObjType, ReservedDocEntry, BaseType, BaseEntry, LUID)" +
                               " VALUES ('PUMP', @p0, @p1, @p2, @p3, @p4, @p5, '20', @p6, @p7)",
                serialNumber, itriKey, inStock.ToString(), status, reservedObjType, reservedDocEntry, baseEntry, luid);
        }

        private string[] Receive(string objectType, params string[] serialNumbers)
        {
            using (SboConnection conn = new SboConnection(m_connectionString))
            {
                conn.Open();
                // Only the object type, the serials, the item code and the trailing true vary from
                // null, so objectType alone decides whether the checks run.
                return Codes(new TordeniaSerialNumberSolvitixProvider(conn).IsSerialNumberAllowed(objectType, null, null, new Collection<string>(serialNumbers), 1, null,
                    null, null, null, null, null, null, "PUMP", null, null, null, true));
            }
        }

        private string[] Move(int luid, params string[] serialNumbers)
        {
            using (SboConnection conn = new SboConnection(m_connectionString))
            {
                conn.Open();
                TordeniaDictionary<string, SerialNumberWarnReply> warnings = null;
                Collection<string> list = new Collection<string>(serialNumbers);
                // The same collection goes in both serial-number positions. The warnings are
                // filled by ref but dropped, so only the errors are compared.
                return Codes(new TordeniaSerialNumberSolvitixProvider(conn).IsSerialNumberAllowedGeneralChecks(null, null, null, list, 1, null, null, null, null, null,
                    "PUMP", null, false, null, null, luid, null, list, ref warnings, false));
            }
        }

        /// <summary> Each error as its code and the first quoted value of its message, sorted; null stays null. </summary>
        private static string[] Codes(IEnumerable<FensanixError> errors)
        {
            // With no quoted text, Regex.Match fails and Groups[1].Value is empty rather than
            // null.
            return errors?.Select(e => e.Code + ":" + Regex.Match(e.Message, "'([^']*)'").Groups[1].Value).OrderBy(e => e).ToArray();
        }
    }
}
