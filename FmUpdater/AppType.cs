namespace FmUpdater
{
    /// <summary>
    /// The applications the update service knows; the name is sent as it stands.
    /// </summary>
    public enum AppType
    {
        boom
    }
}
