namespace IxdaVan.Model
{
    /// <summary>
    /// The list the main window shows.
    /// </summary>
    public enum CurrentList
    {
        AllVideo,
        Download,
        Favorite,
        Accounts,
        Search
    }
}
