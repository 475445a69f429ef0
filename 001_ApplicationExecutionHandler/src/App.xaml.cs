/*
 * At startup, picks a XAML string dictionary by the current UI language code and merges it into
 * the application resources. If that dictionary can't be set, the English file is used instead.
 */
using System;
using System.Globalization;
using System.Windows;

namespace ApplicationExecutionHandler
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        string _fallbackLanguageResource = @"Language\LanguageStrings.en.xaml";

        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs before base.OnStartup, so the strings are merged before Startup event handlers
            // run.
            SetLanguageResource();
            base.OnStartup(e);
        }

        private void SetLanguageResource()
        {
            var ci = CultureInfo.CurrentUICulture;
            // For example, a Japanese UI culture gives "ja", so the path is
            // Language\LanguageStrings.ja.xaml.
            var lang_src_path = $@"Language\LanguageStrings.{ci.TwoLetterISOLanguageName}.xaml";
            var res = new ResourceDictionary();

            try
            {
                // Setting Source loads the file, so a missing language file throws here and falls
                // back to English.
                res.Source = new Uri(lang_src_path, UriKind.Relative);
            }
            catch
            {
                res.Source = new Uri(_fallbackLanguageResource, UriKind.Relative);
            }

            Application.Current.Resources.MergedDictionaries.Add(res);
        }
    }
}
