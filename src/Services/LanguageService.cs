/*
 * Switches the application's WPF string resources between English and Spanish by swapping one
 * merged resource dictionary. It also records the chosen language for other services to read.
 */
using System;
using System.Globalization;
using System.Windows;

namespace ValsaNex.Services
{
    public static class LanguageService
    {
        /// <summary>
        /// Holds the dictionary this class added, so a switch removes only that one from the merged
        /// list.
        /// </summary>
        private static ResourceDictionary currentDictionary;

        public static string CurrentLanguage { get; private set; } = "en";

        public static void SetLanguage(string language)
        {
            // Any value other than es falls back to en.
            language = language == "es" ? "es" : "en";
            var file = language == "es" ? "Spanish.xaml" : "English.xaml";
            var dict = new ResourceDictionary
            {
                Source = new Uri(
                    $"pack://application:,,,/Languages/{file}",
                    UriKind.Absolute)
            };

            var dictionaries = Application.Current.Resources.MergedDictionaries;

            if (currentDictionary != null)
            {
                dictionaries.Remove(currentDictionary);
            }

            dictionaries.Add(dict);

            currentDictionary = dict;
            CurrentLanguage = language;
            CultureInfo.CurrentUICulture = new CultureInfo(language);
        }

        public static void Initialize()
        {
            // Starts in Spanish only when the system UI language is Spanish; otherwise it starts
            // in English.
            var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en";
            SetLanguage(language);
        }

        /// <summary>
        /// Returns the key itself when no string resource has that name.
        /// </summary>
        public static string Translate(string key) =>
            Application.Current.TryFindResource(key) as string ?? key;
    }
}
