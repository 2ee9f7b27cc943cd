// Replacement for the clUtils library (logging), which no registry serves.
using System;

namespace clUtils.log
{
    public interface ILogger
    {
    }

    /// <summary>A logger that drops everything.</summary>
    public class NullLogger : ILogger
    {
    }

    public static class LoggerFactory
    {
        /// <summary>Creates the logger whose full type name is given, from this library.</summary>
        public static ILogger CreateLogger(string typeName)
        {
            return (ILogger)Activator.CreateInstance(typeof(LoggerFactory).Assembly.GetType(typeName, true));
        }
    }
}
