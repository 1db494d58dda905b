using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Resources;
using SolreLia.Scripts.Log;

namespace SolreLia.Scripts.Localization
{
    /// <summary>
    ///     Manages loading and switching of UI text language resources.
    ///     Implements INotifyPropertyChanged so LocExtension-bound UI updates automatically
    ///     when the language is switched at runtime.
    /// </summary>
    public class LocalizationManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Process-wide singleton; created on first access to Instance.
        /// </summary>
        private static readonly Lazy<LocalizationManager> _lazy = new(() => new LocalizationManager());
        /// <summary>
        /// Replaced wholesale on each load, never mutated in place, so readers holding the old
        /// dictionary see a consistent set.
        /// </summary>
        private Dictionary<string, string> _strings = new(StringComparer.Ordinal);

        /// <summary>
        ///     Maps language codes to their corresponding resource file paths.
        ///     All files are located in Assets/Data/.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageFileMap = new()
        {
            ["zh-CN"] = "Assets/Data/Text.json",
            ["en"] = "Assets/Data/Text.en.json"
        };

        /// <summary>
        ///     Mapping from combo-box display name to language code.
        /// </summary>
        public static readonly Dictionary<string, string> DisplayNameToCode = new()
        {
            ["简体中文"] = "zh-CN",
            ["English"] = "en"
        };

        /// <summary>
        ///     Mapping from language code to combo-box display name.
        /// </summary>
        public static readonly Dictionary<string, string> CodeToDisplayName = new()
        {
            ["zh-CN"] = "简体中文",
            ["en"] = "English"
        };

        /// <summary>
        /// XAML bindings use this instance as their source, so there must be only one.
        /// </summary>
        public static LocalizationManager Instance => _lazy.Value;

        /// <summary>
        ///     The currently active language code (e.g. "zh-CN", "en").
        /// </summary>
        public string CurrentLanguage { get; private set; } = "zh-CN";

        /// <summary>
        ///     Fired when the language is switched, carrying the indexer property name.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        ///     Fired after a language switch completes, allowing callers to refresh non-binding UI elements.
        /// </summary>
        public event Action? LanguageChanged;

        /// <summary>
        ///     Gets a localized string by key. If the key is missing, returns the key itself.
        /// </summary>
        public string this[string key] =>
            _strings.GetValueOrDefault(key, key);

        /// <summary>
        ///     Loads the default language on startup.
        ///     Must be called after the WPF Application object has been initialized.
        /// </summary>
        public void Initialize(string languageCode)
        {
            // Always loads, even when the code equals the default, so the first call fills the
            // dictionary and UiText.
            LoadLanguage(languageCode);
        }

        /// <summary>
        ///     Switches to a new language at runtime.
        ///     Replaces the _strings dictionary and fires PropertyChanged + LanguageChanged events.
        /// </summary>
        public void SwitchLanguage(string languageCode)
        {
            // Switching to the current language does nothing and raises no events.
            if (CurrentLanguage == languageCode)
            {
                return;
            }

            LoadLanguage(languageCode);
        }

        private void LoadLanguage(string languageCode)
        {
            // Set before loading, so an unknown code still becomes CurrentLanguage while the zh-CN
            // file is read.
            CurrentLanguage = languageCode;
            // Unknown codes fall back to the zh-CN file.
            var relativePath = LanguageFileMap.GetValueOrDefault(languageCode, LanguageFileMap["zh-CN"]);

            try
            {
                // Reads a WPF resource, so the Application must already exist.
                StreamResourceInfo? resInfo = Application.GetResourceStream(new Uri(relativePath, UriKind.RelativeOrAbsolute));
                if (resInfo?.Stream != null)
                {
                    using var reader = new StreamReader(resInfo.Stream, Encoding.UTF8);
                    var json = reader.ReadToEnd();
                    // The deserialized dictionary uses default key comparison, not the explicit
                    // Ordinal comparer used for empty fallbacks.
                    _strings = JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                               ?? new Dictionary<string, string>(StringComparer.Ordinal);
                }
                else
                {
                    Logger.Warn($"Language resource not found: {relativePath}, falling back to default.");
                    // A missing non-Chinese file retries as zh-CN, which sets CurrentLanguage to
                    // zh-CN and raises events once there; a missing zh-CN file keeps the previous
                    // strings.
                    if (languageCode != "zh-CN")
                    {
                        LoadLanguage("zh-CN");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to load language: {languageCode}", ex);
                // On error every lookup returns its key, so the UI shows raw keys rather than
                // crashing.
                _strings = new Dictionary<string, string>(StringComparer.Ordinal);
            }

            // Keep UiText.GetText in sync so non-binding code (dialogs, first-run
            // guide, status text) reads the same dictionary as the XAML bindings.
            UiText.SCache = _strings;

            // Notify XAML bindings (LocExtension) to refresh
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            // Raised after the bindings refresh so handlers see the new strings via both paths.
            LanguageChanged?.Invoke();
        }

        /// <summary>
        ///     Alias for the indexer; provides an explicit method for code that prefers method syntax.
        /// </summary>
        public string GetText(string key)
        {
            // A missing key returns the key itself.
            return this[key];
        }

        /// <summary>
        ///     Resolves a raw language value (e.g. "简体中文" from the combo box or "zh-CN" from config)
        ///     to its canonical language code.
        /// </summary>
        public static string ResolveLanguageCode(string? languageValue)
        {
            // Blank, unknown codes and unknown display names all resolve to "zh-CN".
            if (string.IsNullOrWhiteSpace(languageValue))
            {
                return "zh-CN";
            }

            // Already a valid code
            if (LanguageFileMap.ContainsKey(languageValue))
            {
                return languageValue;
            }

            // Display name → code
            return DisplayNameToCode.GetValueOrDefault(languageValue, "zh-CN");
        }
    }

    /// <summary>
    ///     XAML Markup Extension for binding localized strings.
    ///     Usage: <TextBlock Text="{loc:Loc MAINWINDOW_BUTTON_CHECK_VERSION}"/>
    /// </summary>
    [MarkupExtensionReturnType(typeof(object))]
    public class LocExtension : MarkupExtension
    {
        /// <summary>
        /// The key goes inside an indexer path, so it must not contain "]" or other binding path
        /// syntax.
        /// </summary>
        public string Key { get; set; }

        public LocExtension(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Binding to "Item[]" notifications makes every localized element refresh on a
            // language switch.
            var binding = new Binding("[" + Key + "]")
            {
                Source = LocalizationManager.Instance,
                Mode = BindingMode.OneWay
            };
            return binding.ProvideValue(serviceProvider);
        }
    }
}
