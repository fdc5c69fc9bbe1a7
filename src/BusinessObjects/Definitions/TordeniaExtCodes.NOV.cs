/*
 * Holds the extension code that every ID of the serial-number controller starts with.
 */
namespace Fensanix.Sbo.Logex.Solvitix.BusinessObjects.Definitions
{
    public class TordeniaExtensionCodesSolvitix
    {
        public const string SERIAL_NUMBER_CONTROLLER  = "NOV_DSNC";
    }
}
