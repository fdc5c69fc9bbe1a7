// The host's part, for tries: it opens an SboConnection as the warehouse system does and calls the
// extension the way the warehouse system would.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Fensanix.Foundation;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Data.Generators.SerialNumberController;
using Fensanix.Sbo.Logex.Solvitix.Providers;

namespace Example
{
    class Program
    {
        /// <summary>
        /// dotnet run --project example -- "CONNECTION STRING" receive ITEM ITRI SERIAL...
        ///                                                     move ITEM ITRI LUID SERIAL...
        /// </summary>
        static void Main(string[] args)
        {
            using (SboConnection conn = new SboConnection(args[0]))
            {
                conn.Open();
                TordeniaSerialNumberSolvitixProvider provider = new TordeniaSerialNumberSolvitixProvider(conn);
                TordeniaDictionary<string, SerialNumberWarnReply> warnings = null;
                switch (args[1])
                {
                    case "receive":
                        Print(provider.IsSerialNumberAllowed("20", null, null, SerialNumbers(args, 4), int.Parse(args[3]), null, null, null, null, null, null, null, args[2],
                            null, null, null, useTrack: true));
                        break;
                    case "move":
                        Collection<string> serialNumbers = SerialNumbers(args, 5);
                        Print(provider.IsSerialNumberAllowedGeneralChecks(null, null, null, serialNumbers, int.Parse(args[3]), null, null, null, null, null, args[2], null,
                            isForCreatingNewStock: false, null, null, int.Parse(args[4]), null, serialNumbers, ref warnings, useTrack: false));
                        break;
                    default:
                        Console.WriteLine("Unknown command '{0}'", args[1]);
                        break;
                }
            }
        }

        private static Collection<string> SerialNumbers(string[] args, int first)
        {
            return new Collection<string>(args.Skip(first).ToList());
        }

        private static void Print(Collection<FensanixError> errors)
        {
            if (errors == null)
            {
                Console.WriteLine("The serial numbers are allowed.");
                return;
            }
            foreach (FensanixError error in errors)
            {
                Console.WriteLine("Error {0}: {1}", error.Code, error.Message);
            }
        }
    }
}
