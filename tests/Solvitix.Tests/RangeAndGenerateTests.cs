/*
 * Tests range expansion through the controller that the provider returns, and the static
 * serial-number generator with its parameter checks. Range opens a connection, asks the provider
 * for the controller and its parameters, and turns start and end into an array. The generator
 * tests call the static method directly and need no database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fensanix.Foundation;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Solvitix.Generators.SerialNumberController;
using Fensanix.Sbo.Logex.Solvitix.Providers;
using Xunit;

namespace Solvitix.Tests
{
    /// <summary> Serial number ranges (J5) through the controller set on SNCONTR, and generation (J6). </summary>
    public class RangeAndGenerateTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a freshly reset database
        /// and the connection string that Range opens.
        /// </summary>
        private readonly string m_connectionString = Db.Reset();

        [Fact]
        public void ARangeIsInUpperCaseWhenSCAIUCIsTrue()
        {
            // Range reads the parameters again on each call, so the flag takes effect even though
            // it is written after the database is reset.
            Db.Exec(Db.Shared, "UPDATE TORDENIA_EXPA SET Value = 'True' WHERE Code = 'NOV_DSNC.SC-AIUC'");

            // Lower-case input comes back upper-cased, and the carry from 0099 to 0100 keeps the
            // six-character width.
            Assert.Equal(new[] { "AB0099", "AB0100", "AB0101" }, Range("ab0099", "ab0101"));
        }

        [Fact]
        public void NumericAndPrefixedRangesKeepTheirLeadingZeros()
        {
            // Without the flag, the case stays as given and leading zeros survive the carry.
            Assert.Equal(new[] { "0099", "0100", "0101" }, Range("0099", "0101"));
            Assert.Equal(new[] { "ab0099", "ab0100" }, Range("ab0099", "ab0100"));
        }

        [Theory]
        [InlineData("AB01", "ABCD", 2001)]
        [InlineData("AB01", "AB100", 2002)]
        [InlineData("AB01", "CD05", 2003)]
        public void InvalidRangesAreRejected(string start, string end, int code)
        {
            // Assert.Throws fails on any other exception type, and the code must match exactly.
            Assert.Equal(code, Assert.Throws<FensanixException>(() => Range(start, end)).Error.Code);
        }

        [Fact]
        public void GeneratedSerialNumbersRiseInTheirLengthWithoutDisallowedCharacters()
        {
            // The arguments follow the order of the theory below: prefix, suffix, the increment
            // (10 here), total length, disallowed characters, count and start.
            Tuple<List<string>, string> generated = SerialNumberControllerSolvitix.GetNewSerialNumbersAndLastGeneratedSerialNumber("x", "z", 10, 8, "io", 3, "x00000az");

            Assert.Equal(3, generated.Item1.Count);
            Assert.All(generated.Item1, serialNumber => Assert.Matches("^X[0-9A-HJ-NP-Z]{6}Z$", serialNumber));
            // Sorting ordinally and removing duplicates must return the same sequence, so the
            // numbers are unique and rising.
            Assert.Equal(generated.Item1.OrderBy(s => s, StringComparer.Ordinal).Distinct(), generated.Item1);
            // Start A (10 in base 34) plus three steps of 10, less one: 39 = "15".
            Assert.Equal("X000015Z", generated.Item2);
        }

        /// <summary>
        /// Each row changes one thing from a valid call: a count of zero, a prefix or suffix the
        /// start lacks, a length other than the start's, no room between prefix and suffix, a
        /// disallowed character inside the start, or a start too near the largest two-character
        /// value for three numbers.
        /// </summary>
        [Theory]
        [InlineData("X", "Z", 8, "", 0, "X00000AZ", 2004)]
        [InlineData("Y", "Z", 8, "", 3, "X00000AZ", 2005)]
        [InlineData("X", "Q", 8, "", 3, "X00000AZ", 2006)]
        [InlineData("X", "Z", 9, "", 3, "X00000AZ", 2007)]
        [InlineData("X", "Z", 7, "", 3, "X00000AZ", 2008)]
        [InlineData("AB", "CD", 4, "", 3, "ABCD", 2009)]
        [InlineData("X", "Z", 8, "A", 3, "X00000AZ", 2010)]
        [InlineData("", "", 2, "", 3, "ZY", 2011)]
        public void InvalidGeneratorParametersAndOverflowAreRejected(string prefix, string suffix, int totalLength, string disallowed, int count, string start, int code)
        {
            // The increment is fixed at 1, so only the columns of the row decide the error.
            Assert.Equal(code, Assert.Throws<FensanixException>(() =>
                SerialNumberControllerSolvitix.GetNewSerialNumbersAndLastGeneratedSerialNumber(prefix, suffix, 1, totalLength, disallowed, count, start)).Error.Code);
        }

        private string[] Range(string start, string end)
        {
            using (SboConnection conn = new SboConnection(m_connectionString))
            {
                conn.Open();
                TordeniaSerialNumberSolvitixProvider provider = new TordeniaSerialNumberSolvitixProvider(conn);
                // ToArray enumerates the range while the connection is still open.
                return provider.GetSerialNumberSolvitixController().CreateSerialNumberRange(provider.GetParametersSerialNumberController(), start, end, null).ToArray();
            }
        }
    }
}
