// The host's part, for tries: it opens an SboConnection as the warehouse system does and calls the
// extension the way the warehouse system would.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Fensanix.Foundation;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Data.Generators.SerialNumberController;
using Fensanix.Sbo.Logex.Solvitix.Generators.SerialNumberController;
using Fensanix.Sbo.Logex.Solvitix.Providers;

namespace Example
{
    class Program
    {
        /// <summary>
        /// dotnet run --project example -- "CONNECTION STRING" receive ITEM ITRI SERIAL...
        ///                                                     move ITEM ITRI LUID SERIAL...
        ///                                                     range START END
        ///                                                     generate PREFIX SUFFIX STEP LENGTH DISALLOWED COUNT START
        /// </summary>
        static void Main(string[] args)
        {
            // The using block disposes the connection after Run returns or after any exception
            // leaves it, including exceptions other than FensanixException, which are not caught
            // below.
            using (SboConnection conn = new SboConnection(args[0]))
            {
                // The connection is opened before the provider is built, so every query the
                // provider runs during Run finds it already open.
                conn.Open();
                TordeniaSerialNumberSolvitixProvider provider = new TordeniaSerialNumberSolvitixProvider(conn);
                try
                {
                    Run(args, provider);
                }
                catch (FensanixException ex)
                {
                    Console.WriteLine("Error {0}: {1}", ex.Error.Code, ex.Message);
                }
            }
        }

        private static void Run(string[] args, TordeniaSerialNumberSolvitixProvider provider)
        {
            // This starts as null and is handed by ref only to the move check; whatever that check
            // puts into it is never printed.
            TordeniaDictionary<string, SerialNumberWarnReply> warnings = null;
            switch (args[1])
            {
                case "receive":
                    // With "receive A100 7 SN1 SN2", the item is A100, the ITRI is 7 and the
                    // serial numbers are SN1 and SN2, because the list starts at index 4. The
                    // check runs with useTrack set, and most other arguments are null.
                    Print(provider.IsSerialNumberAllowed("20", null, null, SerialNumbers(args, 4), int.Parse(args[3]), null, null, null, null, null, null, null, args[2],
                        null, null, null, useTrack: true));
                    break;
                case "move":
                    Collection<string> serialNumbers = SerialNumbers(args, 5);
                    // One collection is passed both as the serial numbers to check and again later
                    // in the argument list. With "move A100 7 12 SN1", the ITRI is 7, the LUID is
                    // 12 and the list starts at index 5.
                    Print(provider.IsSerialNumberAllowedGeneralChecks(null, null, null, serialNumbers, int.Parse(args[3]), null, null, null, null, null, args[2], null,
                        isForCreatingNewStock: false, null, null, int.Parse(args[4]), null, serialNumbers, ref warnings, useTrack: false));
                    break;
                case "range":
                    // The range is built with the controller parameters that the provider loads
                    // and a null document reference.
                    foreach (string serialNumber in provider.GetSerialNumberSolvitixController().CreateSerialNumberRange(provider.GetParametersSerialNumberController(), args[2], args[3], null))
                    {
                        Console.WriteLine(serialNumber);
                    }
                    break;
                case "generate":
                    // Arguments 2 to 8 follow the usage order PREFIX SUFFIX STEP LENGTH DISALLOWED
                    // COUNT START, and STEP, LENGTH and COUNT must parse as int. Item1 holds the
                    // new numbers and Item2 the last one generated.
                    Tuple<List<string>, string> generated = SerialNumberControllerSolvitix.GetNewSerialNumbersAndLastGeneratedSerialNumber(args[2], args[3],
                        int.Parse(args[4]), int.Parse(args[5]), args[6], int.Parse(args[7]), args[8]);
                    generated.Item1.ForEach(Console.WriteLine);
                    Console.WriteLine("Last generated: {0}", generated.Item2);
                    break;
                default:
                    Console.WriteLine("Unknown command '{0}'", args[1]);
                    break;
            }
        }

        private static Collection<string> SerialNumbers(string[] args, int first)
        {
            // This takes every argument from index first onward; if no serial numbers are given,
            // the collection is empty rather than null.
            return new Collection<string>(args.Skip(first).ToList());
        }

        private static void Print(Collection<FensanixError> errors)
        {
            // Only null means "allowed". An empty, non-null collection prints nothing at all.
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
