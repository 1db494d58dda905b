using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using SolreLia.Scripts.Log;

namespace SolreLia.Scripts.Localization
{
    /// <summary>
    ///     UI text manager for loading and accessing localized strings from JSON file
    /// </summary>
    internal static class UiText
    {
        /// <summary>
        ///     Load UI text resources from a stream containing JSON data.
        /// </summary>
        public static void InitializeFromStream(Stream stream)
        {
            // Any failure leaves an empty cache, so GetText returns keys rather than throwing.
            try
            {
                // BOM detection allows UTF-16 files as well as UTF-8 with or without BOM.
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                var jsonContent = reader.ReadToEnd();
                SCache = JsonSerializer.Deserialize<Dictionary<string, string>>(jsonContent) ?? new Dictionary<string, string>(StringComparer.Ordinal);
            }
            catch (JsonException ex)
            {
                SCache = new Dictionary<string, string>(StringComparer.Ordinal);
                Logger.Debug("JSON parse error when loading UI text.", ex);
            }
            catch (IOException ex)
            {
                SCache = new Dictionary<string, string>(StringComparer.Ordinal);
                Logger.Debug("IO error when loading UI text.", ex);
            }
            catch (Exception ex)
            {
                SCache = new Dictionary<string, string>(StringComparer.Ordinal);
                Logger.Debug("Unexpected error when loading UI text.", ex);
            }
        }

        /// <summary>
        ///     Load UI text resources from a WPF resource URI using an in-memory stream.
        /// </summary>
        /// <param name="packUri">The WPF pack URI to the JSON resource.</param>
        public static void InitializeFromPackUri(string packUri)
        {
            try
            {
                var resInfo = Application.GetResourceStream(new Uri(packUri, UriKind.RelativeOrAbsolute));
                // A missing resource clears the cache rather than keeping earlier text.
                if (resInfo is null || resInfo.Stream is null)
                {
                    Logger.Debug($"WPF resource not found: {packUri}");
                    SCache = new Dictionary<string, string>(StringComparer.Ordinal);
                    return;
                }

                InitializeFromStream(resInfo.Stream);
            }
            catch (Exception ex)
            {
                SCache = new Dictionary<string, string>(StringComparer.Ordinal);
                Logger.Debug("Error loading resource via pack URI.", ex);
            }
        }

        /// <summary>
        ///     Get localized text by key.
        /// </summary>
        /// <param name="key">Text key.</param>
        /// <returns>Localized text, returns key itself if not found.</returns>
        public static string GetText(string key)
        {
            // Reads whatever dictionary was set last, either here or by LocalizationManager on a
            // language switch.
            return SCache.GetValueOrDefault(key, key);
        }

        /// <summary>
        /// LocalizationManager replaces this on each language load to keep both lookups in sync.
        /// </summary>
        public static Dictionary<string, string> SCache { get; internal set; } = new();
    }
}
