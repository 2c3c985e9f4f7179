using System;
using System.Net.Http;
using UnityEditor;
using UnityEngine;

namespace BelneFen.Shared
{
    /// The single upload credential for the whole toolset.
    ///
    /// The user pastes ONE personal access token, and the toolset resolves
    /// its user, their dev status, and (for devs) metadata overrides from
    /// it. All three tabs read from here, so there is nowhere to type the
    /// same thing twice and nothing to drift out of sync.
    public static class BelnezaCredentials
    {
        /// <summary>
        /// EditorPrefs is per user and machine, not per project, so one stored token serves every
        /// project opened on this machine.
        /// </summary>
        const string TokenKey = "BelnezaStore.UploadToken";

        public static string Token => EditorPrefs.GetString(TokenKey, "");
        public static bool HasToken => !string.IsNullOrEmpty(Token);

        /// Resolved identity, refreshed by [Resolve].
        public static string Username { get; private set; }
        public static string DisplayName { get; private set; }
        public static bool IsDev { get; private set; }

        /// True once [Resolve] has successfully verified a token against
        /// the store this session. Unverified tokens can look fine on the
        /// Account page and still be rejected at upload time.
        public static bool Verified { get; private set; }

        public static string Error { get; private set; }

        public static void SetToken(string token)
        {
            // A null or empty token deletes the key instead of storing "", so HasToken turns false
            // rather than keeping a blank entry.
            if (string.IsNullOrEmpty(token)) EditorPrefs.DeleteKey(TokenKey);
            else EditorPrefs.SetString(TokenKey, token);
            // A new token invalidates the old identity; Verified stays false until Resolve
            // succeeds again.
            ResetIdentity();
        }

        public static void SignOut()
        {
            EditorPrefs.DeleteKey(TokenKey);
            ResetIdentity();
        }

        static void ResetIdentity()
        { Username = null; DisplayName = null; IsDev = false; Verified = false; Error = null; }

        [Serializable]
        class Identity
        {
            public string username;
            public string displayName;
            public bool verified;
            public bool dev;
        }

        /// Ask the store who this token belongs to. Synchronous so the tabs
        /// can call it from a refresh button without coroutine plumbing.
        public static bool Resolve()
        {
            // Cleared first so a failed call never leaves the previous token's name, dev flag or
            // Verified in place.
            ResetIdentity();
            if (!HasToken) { Error = "No upload token set. Open BelneFen > Account."; return false; }
            try
            {
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(20);
                    http.DefaultRequestHeaders.Add("Authorization", "Bearer " + Token);
                    // .Result blocks the calling thread, for up to the 20 s timeout when the store
                    // is slow.
                    var resp = http.GetAsync(BelnezaConfig.StoreUrl.TrimEnd('/') + "/api/upload-identity").Result;
                    // Any status other than exactly 200 counts as a rejection, including other 2xx
                    // codes.
                    if ((int)resp.StatusCode != 200)
                    {
                        Error = "Token rejected (" + (int)resp.StatusCode +
                            "). Generate a fresh one on the website.";
                        return false;
                    }
                    var id = JsonUtility.FromJson<Identity>(resp.Content.ReadAsStringAsync().Result);
                    Username = id.username;
                    // Falls back to the username when the store sends no display name.
                    DisplayName = string.IsNullOrEmpty(id.displayName) ? id.username : id.displayName;
                    IsDev = id.dev;
                    Verified = true;
                    return true;
                }
            }
            catch (Exception ex) { Error = "Could not reach the store: " + ex.Message; return false; }
        }

        /// Resolve once per session, and only when a token is present.
        public static void EnsureResolved()
        { if (HasToken && !Verified && Error == null) Resolve(); }
    }
}
