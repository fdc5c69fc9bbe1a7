/*
 * Builds a new database, installs into it twice, and checks what the first run creates and that
 * the second run only updates. After the first install it checks the NOV_DSNC extension row, its
 * twelve parameters, the column order of TORDENIA_NOV_MOTO, and that the serial number view lists
 * the ManSerNum 'Y' item but not the 'N' one. It then changes one parameter value and installs
 * again.
 */
using Fensanix.Sbo.Logex.Solvitix.Generators.SerialNumberController;
using Xunit;

namespace Solvitix.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// This database is separate from the shared one that Db.Reset clears, and Db.Create drops
        /// and remakes it on every run.
        /// </summary>
        private const string Database = "solvitix_install";

        [Fact]
        public void InstallsTheExtensionParametersTableAndViewAndASecondRunOnlyUpdates()
        {
            Db.Create(Database);
            Db.Install(Database);

            Assert.Equal(typeof(SerialNumberControllerSolvitix).FullName + ", Fensanix.Sbo.Logex.Solvitix|SNCONTR",
                Db.Exec(Database, "SELECT CONCAT(Type, '|', ExtensionTypeCode) FROM TORDENIA_EXTE WHERE Code = 'NOV_DSNC'"));
            // Rows are ordered by Code, and an empty default shows as nothing between '=' and '/'.
            Assert.Equal("NOV_AKEY=/Movilitas API,NOV_ASEC=/Movilitas API,NOV_AURL=/Movilitas API,NOV_LANG=/Movilitas API,NOV_PCS=/Movilitas API," +
                         "NOV_SCK=/Movilitas API,NOV_SCV=TORDENIA_SERIAL_NUMBER_VIEW/Movilitas API,NOV_SURL=/Movilitas API,NOV_SWHS=/Movilitas API," +
                         "SC-AIUC=False/General,SC-ALBS=False/General,SC-WSSP=False/General",
                Db.Exec(Database, "SELECT GROUP_CONCAT(ParameterCode, '=', DefaultValue, '/', Grouping ORDER BY Code) FROM TORDENIA_EXPA WHERE ExtensionCode = 'NOV_DSNC'"));
            // The first three columns match the TordeniaDataInternalKeyColumnsV2 table definition,
            // and the token columns follow them.
            Assert.Equal("InternalKey,CreateDateTime,Version,Token,RequestedOn,ExpiresInMinutes,ExpiresOn",
                Db.Exec(Database, "SELECT GROUP_CONCAT(COLUMN_NAME ORDER BY ORDINAL_POSITION) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'TORDENIA_NOV_MOTO'"));
            Db.Exec(Database, "INSERT INTO OITM (ItemCode, CodeBars, ManSerNum) VALUES ('SER', '0501', 'Y'), ('PLAIN', '0502', 'N')");
            Assert.Equal("SER:0501", Db.Exec(Database, "SELECT GROUP_CONCAT(ItemCode, ':', CodeBars) FROM TORDENIA_SERIAL_NUMBER_VIEW"));

            Db.Exec(Database, "UPDATE TORDENIA_EXPA SET Value = 'True' WHERE Code = 'NOV_DSNC.SC-AIUC'");
            Db.Install(Database);

            // A count of 1 and a count of 12 show that the second run added no duplicates, and the
            // 'True' shows it did not reset a value already set.
            Assert.Equal(1L, Db.Exec(Database, "SELECT COUNT(*) FROM TORDENIA_EXTE"));
            Assert.Equal(12L, Db.Exec(Database, "SELECT COUNT(*) FROM TORDENIA_EXPA"));
            Assert.Equal("True", Db.Exec(Database, "SELECT Value FROM TORDENIA_EXPA WHERE Code = 'NOV_DSNC.SC-AIUC'"));
        }
    }
}
