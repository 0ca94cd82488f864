using System;
using System.Runtime.InteropServices;

namespace CrtImplementationDetails
{
    /// <summary>
    /// Holds the handle to the message that a failed start-up stage reports.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct LanguageSupport
    {
        private gcroot message;
    }

    internal static class Progress
    {
        internal enum State
        {
            NotStarted,
            Started,
            Finished
        }
    }

    /// <summary>
    /// Names this assembly's module.
    /// </summary>
    internal class ThisModule
    {
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
