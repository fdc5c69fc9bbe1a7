/*
 * Lists the short codes used to look up the serial-number controller's settings: the view that
 * decides which items are checked, the service and authorization URLs, the key and secret, the
 * warehouse, the language, the product-code scheme and the channel key. Each code also appears
 * after a dot in the controller's own ID constants.
 */
namespace Fensanix.Sbo.Logex.Solvitix.BusinessObjects.Definitions
{
    public class TordeniaExtensionParameterCodesSolvitix
    {
        public const string SERIALNUMBER_CONTROLER_VIEW               = "NOV_SCV"; 
        public const string SERIALNUMBER_CONTROLER_API_URL            = "NOV_SURL";
        public const string SERIALNUMBER_CONTROLER_AUTH_URL           = "NOV_AURL";
        public const string SERIALNUMBER_CONTROLER_API_KEY            = "NOV_AKEY";
        public const string SERIALNUMBER_CONTROLER_WHS                = "NOV_SWHS";
        public const string SERIALNUMBER_CONTROLER_API_SECRET         = "NOV_ASEC";
        public const string SERIALNUMBER_CONTROLER_LANGUAGE           = "NOV_LANG";
        public const string SERIALNUMBER_CONTROLER_PRODUCT_CODE_SCHEME = "NOV_PCS";
        public const string SERIALNUMBER_CONTROLER_CHANNEL_KEY        = "NOV_SCK";
    }
}
