// Stand-in for the Awesomium browser engine (Awesomium.Core): the engine's global settings.
namespace Awesomium.Core
{
    /// <summary>
    /// The browser engine shared by every web control.
    /// </summary>
    public static class WebCore
    {
        /// <summary>
        /// Whether the engine updates its views on its own, as the engine does by default.
        /// </summary>
        public static bool IsAutoUpdateEnabled
        {
            get { return true; }
        }
    }
}
