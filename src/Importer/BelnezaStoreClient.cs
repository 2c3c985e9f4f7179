using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using BelneFen.Shared;
using BelneFen.Publisher;

namespace BelneFen.Importer {
    // BelneFen client.
    //
    // Security:
    //   * The server is BelnezaConfig.StoreUrl, the one store every window talks to.
    //   * Plain http is rejected for a remote host. TLS is mandatory there.
    //
    // Verifies the archive SHA-256 against the store listing before returning it.
    public static class BelnezaStoreClient {
        public const string DefaultServerUrl = "https://asset-store.example";

        // Hard cap on a download's size (the declared Content-Length is checked
        // before the body is read, and the read itself is bounded).
        public const long MaxDownloadBytes = 64L * 1024 * 1024; // 64 MB

        // The one store, shared with every window. Not persisted.
        public static string ServerUrl { get { return BelnezaConfig.StoreUrl; } }

        public static StoreListResponse ListPackages() {
            RequireSafeUrl();
            using (var http = NewClient()) {
                if (BelnezaCredentials.HasToken)
                    http.DefaultRequestHeaders.Add("Authorization", "Bearer " + BelnezaCredentials.Token);
                // .Result blocks the calling thread until the response arrives or the 60-second
                // timeout expires, and it wraps any failure in an AggregateException.
                string json = http.GetStringAsync(Url("/api/packages")).Result;
                return JsonUtility.FromJson<StoreListResponse>(json);
            }
        }

        public static byte[] DownloadPackage(string id, string version, string expectedSha, string signatureB64) {
            RequireSafeUrl();
            // A SHA-256 hex digest is exactly 64 characters. A null, empty or truncated hash is
            // refused before any request is sent, so the hash gate below always compares against a
            // full-length digest.
            if (string.IsNullOrEmpty(expectedSha) || expectedSha.Length != 64)
                throw new Exception("refusing to download without a trusted archive hash");
            using (var http = NewClient()) {
                if (BelnezaCredentials.HasToken)
                    http.DefaultRequestHeaders.Add("Authorization", "Bearer " + BelnezaCredentials.Token);
                // Each part is escaped on its own, so a '/' inside id or version becomes %2F
                // instead of adding a path segment.
                var resp = http.GetAsync(Url("/api/packages/"
                    + Uri.EscapeDataString(id) + "/"
                    + Uri.EscapeDataString(version) + "/download")).Result;
                if (!resp.IsSuccessStatusCode) {
                    throw new Exception("download failed: HTTP " + (int)resp.StatusCode);
                }

                // Reject an oversized body before reading it.
                long? declared = resp.Content.Headers.ContentLength;
                // A body without Content-Length passes this check. ReadCapped enforces the same 64
                // MB limit while reading, so both cases are bounded.
                if (declared.HasValue && declared.Value > MaxDownloadBytes)
                    throw new Exception("archive too large (" + declared.Value + " bytes)");

                // Bounded read — never buffer an unbounded body.
                byte[] data = ReadCapped(resp);

                // Hash gate.
                using (var sha = SHA256.Create()) {
                    string got = BelnezaPackageBuilder.Hex(sha.ComputeHash(data));
                    // The comparison ignores case, so the listing may give its hex in either case.
                    if (!string.Equals(got, expectedSha, StringComparison.OrdinalIgnoreCase)) {
                        throw new Exception("archive hash does not match the store listing (tampered or corrupt).");
                    }
                }
                // Signature gate. Mandatory for remote stores: the hash only
                // proves the archive matches its listing, a signature proves it
                // was signed with the store key.
                if (IsRemoteHost()) {
                    // Only reached for a non-loopback server. Against a loopback store, an archive
                    // is returned after the hash check alone.
                    if (string.IsNullOrEmpty(signatureB64))
                        throw new Exception("package is unsigned; refusing to install it from a remote store.");
                    if (!BelnezaSigning.VerifyArchive(data, signatureB64))
                        throw new Exception("package signature is INVALID — tampered archive or wrong signing key.");
                }
                return data;
            }
        }

        // True unless the store is a loopback/localhost host (local dev testing).
        private static bool IsRemoteHost() {
            // An unparsable URL counts as remote, which keeps the signature gate on.
            if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var u)) return true;
            return !u.IsLoopback && !string.Equals(u.Host, "localhost");
        }

        public struct RatingResult { public float avg; public int count; public int mine; }

        public static RatingResult RatePackage(string id, int stars) {
            RequireSafeUrl();
            if (!BelnezaCredentials.HasToken)
                throw new Exception("set your upload token in Belneza Tools to rate.");
            using (var http = NewClient()) {
                http.DefaultRequestHeaders.Add("Authorization", "Bearer " + BelnezaCredentials.Token);
                // stars is an int, so the payload is always a valid JSON number, e.g. 4 gives
                // {"stars":4}. No range is checked here.
                var content = new StringContent("{\"stars\":" + stars + "}", Encoding.UTF8, "application/json");
                var resp = http.PostAsync(Url("/api/packages/" + Uri.EscapeDataString(id) + "/rating"), content).Result;
                // The body is read before the status check so it can serve as either the error
                // message or the result.
                string body = resp.Content.ReadAsStringAsync().Result;
                if (!resp.IsSuccessStatusCode) {
                    // Surface the server's real error.
                    string msg = "HTTP " + (int)resp.StatusCode;
                    // A JSON body without an "error" field leaves e.error null and keeps the
                    // status text.
                    try { var e = JsonUtility.FromJson<ErrResp>(body); if (e != null && !string.IsNullOrEmpty(e.error)) msg = e.error; }
                    catch { /* non-JSON body; fall back to status */ }
                    throw new Exception(msg);
                }
                var r = JsonUtility.FromJson<RatingResp>(body);
                return new RatingResult { avg = r.avg, count = r.count, mine = r.mine };
            }
        }

        public static PackageDetailResponse GetPackage(string id) {
            RequireSafeUrl();
            using (var http = NewClient()) {
                var resp = http.GetAsync(Url("/api/packages/" + Uri.EscapeDataString(id))).Result;
                // A 404 is reported as a missing dependency, separately from other store errors.
                if ((int)resp.StatusCode == 404) throw new Exception("dependency not found on the store: " + id);
                if (!resp.IsSuccessStatusCode) throw new Exception("store error " + (int)resp.StatusCode + " for " + id);
                return JsonUtility.FromJson<PackageDetailResponse>(resp.Content.ReadAsStringAsync().Result);
            }
        }

        // Cover image bytes, or null when the package has none (404) / the body is
        // absurd. Bounded like the other downloads.
        public static byte[] DownloadImage(string id, string version) {
            RequireSafeUrl();
            using (var http = NewClient()) {
                var resp = http.GetAsync(Url("/api/packages/" + Uri.EscapeDataString(id)
                                             + "/" + Uri.EscapeDataString(version) + "/image")).Result;
                // Any failing status, not only 404, yields null.
                if (!resp.IsSuccessStatusCode) return null;                 // no cover
                long? declared = resp.Content.Headers.ContentLength;
                // 8 MB is 8,388,608 bytes, an eighth of MaxDownloadBytes. A body with no
                // Content-Length is not checked here and is limited only by the client's buffer
                // cap.
                if (declared.HasValue && declared.Value > 8L * 1024 * 1024) return null; // >8 MB: ignore
                return resp.Content.ReadAsByteArrayAsync().Result;
            }
        }

        // Read a response body up to MaxDownloadBytes; throw past the cap.
        private static byte[] ReadCapped(HttpResponseMessage resp) {
            using (var stream = resp.Content.ReadAsStreamAsync().Result)
            using (var ms = new MemoryStream()) {
                byte[] buf = new byte[64 * 1024];
                int read;
                long total = 0L;
                while ((read = stream.Read(buf, 0, buf.Length)) > 0) {
                    total += read;
                    // The cap is checked before the write, so the stream never holds more than the
                    // cap. A body of exactly 67,108,864 bytes passes, and one more byte throws.
                    if (total > MaxDownloadBytes)
                        throw new Exception("archive exceeds " + MaxDownloadBytes + " bytes; aborting.");
                    ms.Write(buf, 0, read);
                }
                return ms.ToArray();
            }
        }

        // https for anything non-loopback.
        public static void RequireSafeUrl() {
            if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var u)) throw new Exception("invalid server URL: " + ServerUrl);
            bool loopback = u.IsLoopback || u.Host == "localhost";
            // Plain http is allowed only for a loopback host. The default store URL is https, so
            // this check passes for it.
            if (u.Scheme != Uri.UriSchemeHttps && !loopback)
                throw new Exception("refusing to use a plain-http store URL for a remote host; use https://");
        }

        private static HttpClient NewClient() {
            // Cap the buffered response size: ReadAsByteArrayAsync otherwise
            // buffers the entire body with no upper bound, a memory-exhaustion
            // vector against a hostile/compromised store host.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(60), MaxResponseContentBufferSize = MaxDownloadBytes };
        }
        /// <summary>
        /// Trailing slashes on the base are trimmed and every path starts with '/', so exactly one
        /// slash joins them.
        /// </summary>
        private static string Url(string path) { return ServerUrl.TrimEnd('/') + path; }

        [Serializable] private class RatingResp { public float avg; public int count; public int mine; }
        [Serializable] private class ErrResp { public string error; }
    }
}
