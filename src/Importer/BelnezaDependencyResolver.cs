using System;
using System.Collections.Generic;
using BelneFen.Shared;
using UnityEditor;
using UnityEngine;

namespace BelneFen.Importer
{
    /// Simple set-based resolution over the manifest's `dependencies` array
    /// with conservative version comparison.
    ///
    /// Version ranges supported: "X.Y.Z" (exact), ">=X.Y.Z" (minimum),
    /// "*" (any). Caret-style ranges (^X.Y.Z) are *not* supported.
    public static class BelnezaDependencyResolver
    {
        /// Resolve a manifest's dependencies into one `ResolvedPackage` per
        /// package_id + concrete version. Returns the list in install order
        /// (dependencies before the packages that need them).
        public static List<ResolvedPackage> ResolveDependencies(List<ManifestDependency> deps, InstalledLock installed)
        {
            var resolved = new List<ResolvedPackage>();
            var seen = new HashSet<string>();
            var inFlight = new HashSet<string>();
            // A null dependency list resolves to an empty result.
            foreach (var d in deps ?? new List<ManifestDependency>())
                Visit(d.id, d.version, installed, resolved, seen, inFlight);
            return resolved;
        }

        /// Detect cycles via the inFlight set; throw if a dep is already
        /// being resolved higher up the recursion (that's a real cycle).
        static void Visit(
            string id,
            string range,
            InstalledLock installed,
            List<ResolvedPackage> order,
            HashSet<string> done,
            HashSet<string> inFlight)
        {
            // This check runs before the cycle check, so a package reached again by another path
            // is rechecked against this dependent's range rather than reported as a cycle.
            if (done.Contains(id))
            {
                // A package reached again must also satisfy this dependent's range.
                string have = order.Find(p => p.id == id)?.version ?? installed.packages.Find(p => p.id == id)?.version;
                if (!Satisfies(have, range))
                    throw new Exception($"Version conflict on {id}: {have} does not satisfy '{range}'.");
                return;
            }
            if (inFlight.Contains(id))
                throw new Exception($"Dependency cycle involving {id}");

            // Skip if already installed at a satisfying version.
            var existing = installed.packages.Find(p => p.id == id);
            // An installed package at a satisfying version goes into `done` but never into the
            // result, so it is not reinstalled and later lookups for it fall back to `installed`.
            if (existing != null && Satisfies(existing.version, range))
            {
                done.Add(id);
                return;
            }

            // Marked before its sub-dependencies are visited, so a path that leads back to this id
            // throws the cycle error.
            inFlight.Add(id);
            var detail = PickVersion(BelnezaStoreClient.GetPackage(id).versions, range);
            if (detail == null)
                throw new Exception($"No published version of {id} satisfies '{range}'.");

            foreach (var sub in detail.manifest?.dependencies ?? new List<ManifestDependency>())
                Visit(sub.id, sub.version, installed, order, done, inFlight);
            inFlight.Remove(id);

            // Appended only after all sub-dependencies have been visited, so this post-order puts
            // every dependency ahead of the packages that need it.
            order.Add(new ResolvedPackage
            {
                id = detail.id,
                version = detail.version,
                archiveSha = detail.archiveSha,
                signature = detail.signature,
            });
            done.Add(id);
        }

        static PackageVersionDetail PickVersion(List<PackageVersionDetail> versions, string range)
        {
            if (versions == null || versions.Count == 0) return null;
            // pick the highest version that satisfies
            versions.Sort((a, b) => BelnezaPackageInstaller.CompareVersions(b.version, a.version));
            foreach (var v in versions)
                if (Satisfies(v.version, range)) return v;
            return null;
        }

        /// Returns true if `version` satisfies `range`. Range syntax:
        ///   "X.Y.Z"     - exact
        ///   ">=X.Y.Z"   - lower bound, no upper
        ///   "*"         - anything
        public static bool Satisfies(string version, string range)
        {
            if (string.IsNullOrEmpty(range) || range == "*") return true;
            range = range.Trim();
            if (range.StartsWith(">="))
                return BelnezaPackageInstaller.CompareVersions(version, range.Substring(2).Trim()) >= 0;
            // Exact matches compare strings, so "1.0" does not satisfy "1.0.0".
            return version == range;
        }
    }

    public class ResolvedPackage
    {
        public string id, version, archiveSha, signature;
    }

    [Serializable]
    public class InstalledPackage
    {
        public string id, version, bakedNamespace, folder, sourceNamespace, installedAt;
    }

    [Serializable]
    public class InstalledLock
    {
        public List<InstalledPackage> packages = new List<InstalledPackage>();
    }

    [Serializable]
    public class WorldInfo
    {
        public string rootNamespace, folder, asmdefGuid;
    }
}
