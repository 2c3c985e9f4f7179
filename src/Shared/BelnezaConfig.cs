using System;

namespace BelneFen.Shared
{
    /// <summary>
    /// Callers trim a trailing slash before appending paths, so either form works.
    /// </summary>
    public static class BelnezaConfig
    {
        // Single source for every window: StoreBrowser, Account tab, and Updater
        // all read this instead of each keeping their own copy.
        public const string DefaultStoreUrl = "https://belneza.example";

        // BELNEZA_STORE_URL, when set, points the whole toolset at another store (a local one for tests).
        public static string StoreUrl =>
            Environment.GetEnvironmentVariable("BELNEZA_STORE_URL") is string url && url.Length > 0 ? url : DefaultStoreUrl;
    }
}
