/*
 * Stand-in for the commerce platform (host): argument checks, logging to the console, and the
 * dynamic data store, whose records are kept in one JSON file. The file's path is the appSettings
 * entry "DataStorePath" (relative paths start at the application's base folder).
 */
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EPiServer.Data
{
    public static class Validator
    {
        public static void ValidateArgNotNull(string argumentName, object value)
        {
            if (value == null)
                throw new ArgumentNullException(argumentName);
        }
    }

    public class Identity
    {
        private Identity(Guid externalId) => ExternalId = externalId;

        public Guid ExternalId { get; }

        public static Identity NewIdentity(Guid externalId) => new Identity(externalId);
    }
}

namespace EPiServer.Data.Dynamic
{
    public class DynamicDataStoreFactory
    {
        public string FilePath { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationManager.AppSettings["DataStorePath"] ?? "datastore.json");

        public DynamicDataStore CreateStore(Type storeType) => new DynamicDataStore(FilePath, storeType.FullName);

        /// <summary>
        /// In this stub, GetStore always returns a store, even for a type whose store was never
        /// created, just as CreateStore does. The platform's factory returns null for a store that
        /// does not exist yet.
        /// </summary>
        public DynamicDataStore GetStore(Type storeType) => new DynamicDataStore(FilePath, storeType.FullName);
    }

    /// <summary>One store's records, read from and written back to the shared file on each call.</summary>
    public class DynamicDataStore : IDisposable
    {
        private static readonly object FileLock = new object();
        private readonly string _filePath;
        private readonly string _storeName;

        public DynamicDataStore(string filePath, string storeName)
        {
            _filePath = filePath;
            _storeName = storeName;
        }

        public T Load<T>(Identity id)
        {
            lock (FileLock)
            {
                var record = ReadFile()[_storeName]?[id.ExternalId.ToString()];
                return record == null ? default(T) : record.ToObject<T>();
            }
        }

        public Identity Save(object value, Identity id)
        {
            Change(store => store[id.ExternalId.ToString()] = JObject.FromObject(value));
            return id;
        }

        public void Delete(Identity id) => Change(store => store.Remove(id.ExternalId.ToString()));

        public void Dispose() { }

        private void Change(Action<JObject> change)
        {
            lock (FileLock)
            {
                var file = ReadFile();
                var store = file[_storeName] as JObject ?? new JObject();
                change(store);
                file[_storeName] = store;
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                File.WriteAllText(_filePath, file.ToString(Formatting.Indented));
            }
        }

        private JObject ReadFile() => File.Exists(_filePath) ? JObject.Parse(File.ReadAllText(_filePath)) : new JObject();
    }
}

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Information(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type) => new ConsoleLogger(type.Name);

        private class ConsoleLogger : ILogger
        {
            private readonly string _name;

            public ConsoleLogger(string name) => _name = name;

            public void Information(string message) => Console.WriteLine($"INFO {_name}: {message}");

            public void Error(string message) => Console.WriteLine($"ERROR {_name}: {message}");

            /// <summary>
            /// Only the exception's type name is written here, not its message or stack trace,
            /// whereas the platform's logging records the exception itself.
            /// </summary>
            public void Error(string message, Exception exception) => Console.WriteLine($"ERROR {_name}: {message} ({exception.GetType().Name})");
        }
    }
}
