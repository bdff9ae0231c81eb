/*
 * Looks up a translated value by key and lists the cultures it offers.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SolraVio.Downloader.UI.LanguageManager
{
    public interface ITranslationProvider
    {
        object Translate(string key);

        IEnumerable<CultureInfo> Languages { get; }
    }
}
