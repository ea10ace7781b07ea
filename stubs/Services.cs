// Stand-in for the web server's logging and configuration services; the web server is not part of
// this repository.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace GALLANIX.WebServer.Services
{
    public enum Severity
    {
        Info
    }

    public interface ICVManagedLoggerService
    {
        void Write(Severity severity, string message, string method);
    }

    /// <summary>
    /// Writes log lines to standard error, so that standard output stays the caller's.
    /// </summary>
    public class ConsoleLoggerService : ICVManagedLoggerService
    {
        public void Write(Severity severity, string message, string method)
        {
            Console.Error.WriteLine(severity + " " + method + ": " + message);
        }
    }

    public static class ConfigurationKey
    {
        /// <summary>
        /// The home folder; its ApiTemplates subfolder holds the map and template files.
        /// </summary>
        public const string GalaxyHomeDir = "GalaxyHomeDir";
    }

    public static class NameValueCollectionExtensions
    {
        public static IDictionary<string, string> ToDict(this NameValueCollection collection)
        {
            return collection.AllKeys.ToDictionary(key => key, key => collection[key]);
        }
    }
}
