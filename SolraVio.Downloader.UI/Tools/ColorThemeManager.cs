using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace SolraVio.Downloader.UI.Tools
{
    /// <summary>
    /// The color themes of the program. Each theme is a resource dictionary in Themes/ holding the
    /// same keys; ChangeTheme swaps the dictionary of the current theme in the application's
    /// resources for another one.
    /// </summary>
    public class ColorThemeManager
    {
        #region Nested types

        /// <summary>
        /// A theme the user can choose.
        /// </summary>
        public class ThemeDescription
        {
            /// <summary>
            /// The theme of the given name.
            /// </summary>
            public ThemeDescription(string name)
            {
                Name = name;
            }

            /// <summary>
            /// The theme name, which is also the name of its dictionary.
            /// </summary>
            public string Name { get; private set; }
        }

        #endregion

        #region Constants

        /// <summary>
        /// The theme used when the asked one does not exist.
        /// </summary>
        private const string DefaultThemeName = "Raspberry";

        private const string ThemeUriFormat = "/SolraVio.Downloader.UI;component/Themes/{0}.xaml";

        #endregion

        #region Constructors

        /// <summary>
        /// The manager of the themes that ship with the program.
        /// </summary>
        public ColorThemeManager()
        {
            Themes = new ObservableCollection<ThemeDescription>
            {
                new ThemeDescription("Raspberry"),
                new ThemeDescription("Carrot")
            };
        }

        #endregion

        #region Properties

        /// <summary>
        /// The themes there are.
        /// </summary>
        public ObservableCollection<ThemeDescription> Themes { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Shows the program in the named theme; an unknown or null name gives the default theme.
        /// Call it on the GUI thread.
        /// </summary>
        public void ChangeTheme(string themeName)
        {
            ThemeDescription theme = Themes.FirstOrDefault(x => x.Name == themeName)
                ?? Themes.First(x => x.Name == DefaultThemeName);

            var dictionaries = Application.Current.Resources.MergedDictionaries;
            var themeUris = Themes.Select(x => GetThemeUri(x.Name).OriginalString).ToList();
            foreach (var oldTheme in dictionaries.Where(x => x.Source != null && themeUris.Contains(x.Source.OriginalString)).ToList())
            {
                dictionaries.Remove(oldTheme);
            }

            dictionaries.Add(new ResourceDictionary { Source = GetThemeUri(theme.Name) });
        }

        private static Uri GetThemeUri(string themeName)
        {
            return new Uri(string.Format(ThemeUriFormat, themeName), UriKind.Relative);
        }

        #endregion
    }
}
