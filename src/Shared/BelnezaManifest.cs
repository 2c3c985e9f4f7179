/*
 * Defines the JSON shapes exchanged with the store: the package manifest with its author, assembly
 * definition, suggested references, dependencies and per-file hashes, plus the listing and
 * version-detail responses from the store's API. Every class is a plain public-field type marked
 * Serializable, the form JsonUtility reads and writes. ManifestKinds turns a file path into the
 * kind string stored on each ManifestFile.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelneFen.Shared
{
    // Must stay serializable by JsonUtility because it is embedded verbatim
    // in the uploaded zip and then re-read server-side.
    [Serializable]
    public class BelnezaManifest
    {
        public string id;
        public string name;
        public string version;
        public string sourceNamespace;
        public string createdAt;
        /// <summary>
        /// Defaults to 1 for a manifest built in code.
        /// </summary>
        public int schemaVersion = 1;
        /// <summary>
        /// Nested objects and lists start as empty instances, so a new manifest can be filled in
        /// and serialized without null checks.
        /// </summary>
        public ManifestAuthor author = new ManifestAuthor();
        public string description = "";
        public string category = "other";
        public ManifestAsmdef asmdef = new ManifestAsmdef();
        public List<SuggestedRef> suggestedReferences = new List<SuggestedRef>();
        public List<ManifestDependency> dependencies = new List<ManifestDependency>();
        public List<ManifestFile> files = new List<ManifestFile>();
    }

    [Serializable]
    public class ManifestAuthor
    {
        public string username;
        public string displayName;
    }

    [Serializable]
    public class ManifestAsmdef
    {
        public string name;
        public List<string> references = new List<string>();
    }

    [Serializable]
    public class SuggestedRef
    {
        public string name;
        public string guid;
    }

    [Serializable]
    public class ManifestDependency
    {
        public string id;
        public string version;
    }

    [Serializable]
    public class ManifestFile
    {
        public string path;
        public string sha256;
        // script | prefab | material | model | texture | meta | asmdef | asset | other
        public string kind;
    }

    [Serializable]
    public class StoreListing
    {
        public string id;
        public string version;
        public string name;
        public string author;
        public string description;
        public string category;
        public string sourceNamespace;
        public string archiveSha;
        public long archiveSize;
        public string status;
        public int downloads;
        public string createdAt;
        public bool hasImage;
        public string signature;
        public float ratingAvg;
        public int ratingCount;
        public int myRating;
    }

    [Serializable]
    public class StoreListResponse
    {
        public List<StoreListing> packages = new List<StoreListing>();
    }

    /// One approved version of a package, detail shape.
    [Serializable]
    public class PackageVersionDetail
    {
        public string id;
        public string version;
        public string archiveSha;
        public string status;
        public string signature;
        /// <summary>
        /// Reuses BelnezaManifest, so a version's detail carries the same fields as a manifest.
        /// </summary>
        public BelnezaManifest manifest;
    }

    [Serializable]
    public class PackageDetailResponse
    {
        public List<PackageVersionDetail> versions = new List<PackageVersionDetail>();
    }

    public static class ManifestKinds
    {
        /// <summary>
        /// Lowercases the path, tests suffixes in a fixed order and returns the first match; the
        /// path must not be null, since ToLowerInvariant is called on it directly.
        /// </summary>
        public static string ForExtension(string path)
        {
            string p = path.ToLowerInvariant();
            // Only the final extension counts: "Assets/Foo.CS.meta" lowercases to
            // "assets/foo.cs.meta", fails the .cs test and returns "meta".
            if (p.EndsWith(".cs")) return "script";
            if (p.EndsWith(".meta")) return "meta";
            if (p.EndsWith(".prefab")) return "prefab";
            if (p.EndsWith(".mat")) return "material";
            // Some kinds cover several extensions, so .fbx and .obj both give "model".
            if (p.EndsWith(".fbx") || p.EndsWith(".obj")) return "model";
            if (p.EndsWith(".png") || p.EndsWith(".jpg") || p.EndsWith(".jpeg") || p.EndsWith(".tga")) return "texture";
            if (p.EndsWith(".asmdef")) return "asmdef";
            if (p.EndsWith(".asset")) return "asset";
            // Any unlisted extension, or a path with none, falls back to "other".
            return "other";
        }
    }
}
