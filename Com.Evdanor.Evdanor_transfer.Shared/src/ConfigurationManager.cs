using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Utils;

namespace Com.Evdanor.Evdanor_transfer
{
    /// <summary>
    /// Allow us to serialize and deserialize the configuration to a file
    /// Note that the configuration may be split into several files
    /// </summary>
    public static class ConfigurationManager
    {
        /// <summary>
        /// Here we define settings ...
        /// </summary>
        private static readonly JsonSerializerSettings SaveSettings = new JsonSerializerSettings
        {
            // Reminder : private properties not marked as serialized are never read nor written in a file
            // Reminder : public properties not marked with JsonPropertyAttribute/JsonProperty are read from and written to their own name
            DefaultValueHandling = DefaultValueHandling.Include  // Write default values too
            , Converters = {new StringEnumConverter(camelCaseText: true)} // Camel case text manager
        };

        /// <summary>
        /// IgnoreAndPopulate fills missing JSON members with their default values.
        /// </summary>
        private static readonly JsonSerializerSettings LoadSettings = new JsonSerializerSettings
        {
            // Reminder : private properties not marked as serialized are never read nor written in a file
            // Reminder : public properties not marked with JsonPropertyAttribute/JsonProperty are read from and written to their own name
            DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate // Fill the values with default ones
            , Converters = {new StringEnumConverter(camelCaseText: true)} // Camel case text manager
        };

        /// <summary>
        /// Save the object as a file
        /// </summary>
        /// <param name="obj">Object to serialize</param>
        /// <param name="filename">Output file name</param>
        /// <param name="protect"></param>
        public static void SaveTo<T>(this T obj, string filename, bool protect = false)
        {
            // The target directory is created first so the write below does not fail on a new
            // path.
            FileTools.MakeDirectory(Path.GetDirectoryName(filename));
            string data = JsonConvert.SerializeObject(obj, Formatting.Indented, SaveSettings);
            if (protect)
            {
                data = WindowsProtectionManager.Protect(data, DataProtectionScope.CurrentUser);
            }

            // Writes the whole file at once; a protected save stores the protected text instead of
            // the JSON.
            File.WriteAllText(filename, data, Encoding.UTF8);
        }

        /// <summary>
        /// Serialize an object to a string
        /// </summary>
        /// <param name="obj">Object to serialize</param>
        /// <returns></returns>
        public static string Serialize<T>(this T obj)
        {
            return JsonConvert.SerializeObject(obj, SaveSettings);
        }

        /// <summary>
        /// Deserialize an object from a string
        /// </summary>
        /// <typeparam name="T">Output parameter type</typeparam>
        /// <param name="obj">Object to deserialize</param>
        /// <returns>an object of type T</returns>
        public static T Deserialize<T>(string obj) where T : new()
        {
            return JsonConvert.DeserializeObject<T>(obj, LoadSettings);
        }

        /// <summary>
        /// Load a configuration from a file
        /// </summary>
        /// <typeparam name="T">Expected output typed</typeparam>
        /// <param name="filename">input filename</param>
        /// <param name="protect"></param>
        /// <returns>An object of type T</returns>
        public static T LoadFrom<T>(string filename, bool protect = false) where T : new()
        {
            // Read failures are not caught; only the unprotect step has a fallback.
            string data = File.ReadAllText(filename, Encoding.UTF8);
            try
            {
                // Tries CurrentUser scope first, then LocalMachine for files protected under
                // machine scope.
                if (protect)
                {
                    data = WindowsProtectionManager.Unprotect(data, DataProtectionScope.CurrentUser);
                }
            }
            catch
            {
                LoggerManager.Log.Warning("Failed reading the protected content as CurrentUser, trying with LocalMachine (allow us migrating from older configuration)");
                if (protect)
                {
                    // If the LocalMachine attempt also fails, its exception propagates to the
                    // caller.
                    data = WindowsProtectionManager.Unprotect(data, DataProtectionScope.LocalMachine);
                }
            }
            // The data is always parsed as JSON, so an unprotected file loaded with protect set
            // still goes through the fallback first.
            return Deserialize<T>(data);
        }
    }
}
