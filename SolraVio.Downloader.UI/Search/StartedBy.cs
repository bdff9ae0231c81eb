namespace SolraVio.Downloader.UI.Search
{
    /// <summary>
    /// What the user did to start a search; reported as the action of the search event.
    /// </summary>
    public enum StartedBy
    {
        ArtistNameClick,
        TagNameClick,
        ArtistTopAlbumsClick,
        SearchButtonClick,
        SuggestionClick
    }
}
