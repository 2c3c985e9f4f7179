namespace BelneFen.Shared
{
    /// <summary>
    /// Callers trim a trailing slash before appending paths, so either form works.
    /// </summary>
    public static class BelnezaConfig
    {
        // Single source for every window: StoreBrowser, Account tab, and Updater
        // all read this instead of each keeping their own copy.
        public const string StoreUrl = "https://belneza.example";
    }
}
