/*
 * Loads the add-in's service endpoints once, on the first read of Current, from a services.json
 * file in the same folder as the loaded assembly, and deserializes them with Json.NET into
 * ServiceConfiguration. Loading throws when the file is missing, when it parses to null or when
 * FeedbackApiEndpoint is blank. UpdateApiEndpoint is not checked.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace selreLor.Configuration
{
    internal sealed class ServiceConfiguration
    {
        public string FeedbackApiEndpoint { get; set; }

        public string UpdateApiEndpoint { get; set; }
    }

    internal static class ServiceConfigurationProvider
    {
        /// <summary>
        /// A Lazy built from a factory caches any exception thrown by Load, so after a failed first
        /// load every later read of Current rethrows it without reading the file again.
        /// </summary>
        private static readonly Lazy<ServiceConfiguration>
            _current = new Lazy<ServiceConfiguration>(Load);

        public static ServiceConfiguration Current =>
            _current.Value;

        private static ServiceConfiguration Load()
        {
            var directory =
                Path.GetDirectoryName(
                    typeof(ServiceConfigurationProvider)
                        .Assembly.Location);

            var filePath =
                Path.Combine(
                    directory,
                    "services.json");

            if (!File.Exists(filePath))
                throw new FileNotFoundException(
                    "selreLor service configuration was not found.",
                    filePath);

            var json = File.ReadAllText(filePath);

            var configuration =
                JsonConvert.DeserializeObject<ServiceConfiguration>(json);

            if (configuration == null ||
                string.IsNullOrWhiteSpace(
                    configuration.FeedbackApiEndpoint))
            {
                throw new InvalidOperationException(
                    "selreLor service configuration is invalid.");
            }

            return configuration;
        }
    }
}
