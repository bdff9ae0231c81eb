/*
 * Lists cultures, each carrying its culture name in a Description attribute, while Unknown carries
 * a label that is not a culture name.
 */
using System.ComponentModel;

namespace SolraVio.Downloader.UI.Settings
{
    public enum SupportedCulture
    {
        [Description("en-US")]en_US,
        [Description("es-ES")]es_ES,
        [Description("pt-BR")] pt_BR,
        /// <summary>
        /// Italian, like nl below, uses a neutral name without a region.
        /// </summary>
        [Description("it")]it_IT,
        [Description("de-DE")]de_DE,
        [Description("ja-JP")]ja_JP,
        [Description("fr-FR")]fr_FR,
        [Description("ru-RU")]ru_RU,
        [Description("nl")]nl,
        [Description("Unknown")]Unknown
    }
}
