/*
 * Holds one code string constant, exposed as PICKLIST_ROBOT.
 */
using Fensanix.Foundation;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;

namespace Fensanix.Sbo.Logex.Solvitix.BusinessObjects.Definitions
{
    public static class Test
    {
        public const string PICKLIST_ROBOT = "KST_PLRB";
    }
}
