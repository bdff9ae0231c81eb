namespace SolraVio.Downloader.UI.Search
{
    /// <summary>
    /// Where the search text came from: a suggestion the program offered, or text the user gave.
    /// </summary>
    public enum ItWas
    {
        Suggestion,
        UserString
    }
}
