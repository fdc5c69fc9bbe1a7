// Stand-in for the warehouse framework (Fensanix.Foundation): only the members that the Solvitix
// files, the example and the tests call. The real framework is the host program and is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Text;

namespace Fensanix.Foundation
{
    public class FensanixError
    {
        public FensanixError(int code, string message, object[] parameters)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }
        public string Message { get; }
    }

    public class FensanixException : Exception
    {
        public FensanixException(FensanixError error) : base(error.Message)
        {
            Error = error;
        }

        public FensanixError Error { get; }
    }
}

namespace Fensanix.Foundation.Collections
{
    public class TordeniaDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}

namespace Fensanix.Foundation.Diagnostics
{
    public interface ILog
    {
        void Debug(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    /// <summary>
    /// Writes nothing until SetConsoleAppender names a level; from then on that level and above go
    /// to the console.
    /// </summary>
    public static class LogProvider
    {
        private static readonly string[] s_levels = { "DEBUG", "INFO", "WARN", "ERROR" };
        private static int s_consoleLevel = int.MaxValue;

        public static ILog GetLogger(Type type)
        {
            return new Logger(type.FullName);
        }

        public static void SetConsoleAppender(string level)
        {
            s_consoleLevel = Array.IndexOf(s_levels, level.ToUpperInvariant());
        }

        private class Logger : ILog
        {
            private readonly string m_name;

            public Logger(string name)
            {
                m_name = name;
            }

            public void Debug(string message) => Write(0, message);
            public void Error(string message) => Write(3, message);
            public void Error(string message, Exception exception) => Write(3, message + Environment.NewLine + exception);
            public void ErrorFormat(string format, params object[] args) => Write(3, string.Format(format, args));

            private void Write(int level, string message)
            {
                if (level >= s_consoleLevel)
                {
                    Console.WriteLine("{0} {1} - {2}", s_levels[level], m_name, message);
                }
            }
        }
    }
}

namespace Fensanix.Foundation.Reflection
{
    public static class ReflectionHelper
    {
        public static string GetTypeAndAssemblyName(Type type)
        {
            return type.FullName + ", " + type.Assembly.GetName().Name;
        }
    }
}

namespace Fensanix.Foundation.Resources
{
    public static class ResourceHelper
    {
        public static string ReadResourceContentAsString(Assembly assembly, string name)
        {
            using (Stream stream = assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException("Resource not found", name))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}

namespace Fensanix.Foundation.Utilities
{
    /// <summary>
    /// A number system of the digits 0-9 and then A-Z, without the disallowed characters;
    /// Characters[0] is its zero digit.
    /// </summary>
    public class CustomAlphanumericNumberSystem
    {
        public CustomAlphanumericNumberSystem(string disallowedCharacters)
        {
            StringBuilder characters = new StringBuilder();
            foreach (char character in "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ")
            {
                if (disallowedCharacters.IndexOf(character) < 0)
                {
                    characters.Append(character);
                }
            }
            Characters = characters.ToString();
        }

        public string Characters { get; }

        /// <summary> The number plus increment in this system, without leading zeros. </summary>
        public string IncrementString(string currentSerialNumber, BigInteger increment)
        {
            BigInteger value = BigInteger.Zero;
            foreach (char digit in currentSerialNumber)
            {
                value = value * Characters.Length + Characters.IndexOf(digit);
            }
            value += increment;

            string result = string.Empty;
            do
            {
                result = Characters[(int)(value % Characters.Length)] + result;
                value /= Characters.Length;
            } while (value > 0);
            return result;
        }
    }
}
