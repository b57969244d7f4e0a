// Stand-in for the host's API (Realisable.*): conversion, resources, settings, trace, encryption and database helpers.
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Realisable.Utils
{
    public static class Converter
    {
        /// <summary>
        /// Enums are parsed by name or number, ignoring case; other types go through Convert.
        /// </summary>
        public static T ConvertTo<T>(object value)
        {
            if (value is T)
            {
                return (T)value;
            }

            if (typeof(T).IsEnum)
            {
                return (T)Enum.Parse(typeof(T), value.ToString().Trim(), true);
            }

            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public static class ResourceHelper
    {
        /// <summary>
        /// Returns the manifest resource whose name is the given name or ends with "." + name, or
        /// null when there is none.
        /// </summary>
        public static Stream GetEmbeddedResource(string name, System.Reflection.Assembly assembly)
        {
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n == name || n.EndsWith("." + name, StringComparison.Ordinal));

            return resourceName == null ? null : assembly.GetManifestResourceStream(resourceName);
        }
    }

    /// <summary>
    /// Reads the application settings (appSettings of the running program's config file).
    /// </summary>
    public static class ConfigurationUtil
    {
        public static bool HasConfigSetting(string name)
        {
            return ConfigurationManager.AppSettings[name] != null;
        }

        public static string ConfigurationSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }

    public static class TraceUtility
    {
        /// <summary>
        /// Appends one line to the file, relative to the current directory.
        /// </summary>
        public static void WriteToTrace(string fileName, string text)
        {
            File.AppendAllText(fileName, text + Environment.NewLine);
        }
    }

    public static class Encryption
    {
        /// <summary>
        /// The stand-in keeps connection strings as given, so the text comes back unchanged.
        /// </summary>
        public static string DecryptString(string text, string key)
        {
            return text;
        }
    }

    /// <summary>
    /// The host's own SQL Server database. The connection string is the app setting
    /// "IntegrationManagerDatabase".
    /// </summary>
    public class RealisableDataUtils
    {
        private const string CONNECTION_SETTING = "IntegrationManagerDatabase";

        public SqlConnection IntegrationManagerDatabase()
        {
            // Read from the program's config file: under Mono, once Client has used System.Web's
            // HttpUtility, ConfigurationManager.AppSettings answers from the web configuration instead.
            KeyValueConfigurationElement setting = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[CONNECTION_SETTING];
            return new SqlConnection(setting == null ? null : setting.Value);
        }

        public static void ExecuteCommand(string sql)
        {
            using (SqlConnection connection = new RealisableDataUtils().IntegrationManagerDatabase())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
