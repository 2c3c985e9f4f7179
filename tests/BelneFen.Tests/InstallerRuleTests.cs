/*
 * Checks the installer and store client in two ways. The theory tests pass literal strings
 * straight into three of the installer's static checks: package id, editor-only asmdef and editor
 * API use. The fact tests drive a real Harness instead. One builds an archive from a package
 * folder that is still in the project and installs it, so every GUID collides and must be
 * remapped. The other publishes through the Publisher, then downloads against the listed hash and
 * against a different one.
 */
using System;
using System.IO;
using BelneFen.Importer;
using BelneFen.Publisher;
using Xunit;

namespace BelneFen.Tests
{
    /// The rules the installer's patterns decide, and the store client's hash gate.
    public class InstallerRuleTests
    {
        /// <summary>
        /// By these cases an id is two or more dot-separated lowercase segments that may hold
        /// digits and underscores. A single segment, capitals, a hyphen, an empty segment, a slash
        /// or the empty string are each rejected.
        /// </summary>
        [Theory]
        [InlineData("alice.lamp", true)]
        [InlineData("alice.desk_lamp2", true)]
        [InlineData("alice", false)]
        [InlineData("Alice.Lamp", false)]
        [InlineData("alice.desk-lamp", false)]
        [InlineData("alice..lamp", false)]
        [InlineData("alice.lamp/x", false)]
        [InlineData("", false)]
        public void SafePackageIds(string id, bool safe) => Assert.Equal(safe, BelnezaPackageInstaller.IsSafePackageId(id));

        /// <summary>
        /// An asmdef counts as editor-only when it includes only the Editor platform, is gated on
        /// UNITY_EDITOR, or excludes all seven listed players. Excluding only some players, or
        /// leaving both lists empty (which means every platform), does not count.
        /// </summary>
        [Theory]
        [InlineData("{\"name\":\"A\",\"includePlatforms\":[\"Editor\"]}", true)]
        [InlineData("{\"name\":\"A\",\"includePlatforms\":[\"Editor\",\"WindowsStandalone64\"]}", false)]
        [InlineData("{\"name\":\"A\",\"defineConstraints\":[\"UNITY_EDITOR\"]}", true)]
        [InlineData("{\"name\":\"A\",\"excludePlatforms\":[\"Android\",\"iOS\",\"LinuxStandalone64\",\"macOSStandalone\",\"WebGL\",\"WindowsStandalone32\",\"WindowsStandalone64\"]}", true)]
        [InlineData("{\"name\":\"A\",\"excludePlatforms\":[\"Android\",\"iOS\"]}", false)]
        [InlineData("{\"name\":\"A\",\"includePlatforms\":[],\"excludePlatforms\":[]}", false)]
        public void EditorOnlyAsmdefs(string json, bool editorOnly) => Assert.Equal(editorOnly, BelnezaPackageInstaller.IsEditorOnlyAsmdef(json));

        /// <summary>
        /// A using of UnityEditor or of one of its sub-namespaces counts, and so does a fully
        /// qualified call. A type name that merely begins with "UnityEditor" must not count, so the
        /// match has to stop at the namespace's end.
        /// </summary>
        [Theory]
        [InlineData("using UnityEditor;\nclass A { }", true)]
        [InlineData("using UnityEditor.SceneManagement;\nclass A { }", true)]
        [InlineData("class A { void F() { UnityEditor.AssetDatabase.Refresh(); } }", true)]
        [InlineData("using UnityEngine;\nclass UnityEditorial { }", false)]
        public void EditorApiUse(string cs, bool uses) => Assert.Equal(uses, BelnezaPackageInstaller.CsUsesEditorApi(cs));

        [Fact]
        public void ABuiltArchiveInstallsWithCollidingGuidsRemappedInMetasAndReferences()
        {
            using var h = new Harness();
            var p = h.Project("p");
            // The material's GUID is written into its meta and into the prefab's reference, so
            // both must be rewritten together on install.
            const string rock = "11112222333344445555666677778888";
            Harness.Package(p, "Assets/Pkg", "alice.rock", "Alice.Rock", "other");
            Harness.Write(p, "Assets/Pkg/Rock.mat", "Material:\n  m_Name: Rock\n");
            Harness.Write(p, "Assets/Pkg/Rock.mat.meta", "fileFormatVersion: 2\nguid: " + rock + "\n");
            Harness.Write(p, "Assets/Pkg/Stone.prefab", "MeshRenderer:\n  m_Materials:\n  - {fileID: 2100000, guid: " + rock + ", type: 2}\n");
            h.Open(p);
            // Runs after Open so that the relative Assets/Pkg path resolves inside project p.
            var archive = BelnezaPackageBuilder.Build("Assets/Pkg", BelnezaPackageConfig.Load("Assets/Pkg")).ArchiveBytes;

            // The source folder is still in the project, so every GUID of the package collides.
            var rec = BelnezaPackageInstaller.Install(archive, null);
            // With null as the second argument, the package goes to the standalone folder
            // Assets/BelneFen/Imported/<id>.
            Assert.Equal("Assets/BelneFen/Imported/alice.rock", rec.folder);
            string newGuid = UnityEditor.AssetDatabase.AssetPathToGUID(rec.folder + "/Rock.mat");
            Assert.NotEqual(rock, newGuid);
            Assert.Contains("guid: " + newGuid, Harness.Read(p, rec.folder + "/Rock.mat.meta"));
            // The installed prefab now points at the new GUID, so the reference and the meta were
            // remapped together.
            Assert.Contains("guid: " + newGuid + ", type: 2", Harness.Read(p, rec.folder + "/Stone.prefab"));
            // The source prefab keeps the old GUID, so only the installed copy is rewritten.
            Assert.Contains("guid: " + rock, Harness.Read(p, "Assets/Pkg/Stone.prefab"));
        }

        [Fact]
        public void ADownloadWhoseHashDiffersFromTheListingIsRefused()
        {
            using var h = new Harness();
            var p = h.Project("p");
            Harness.Package(p, "Assets/Pkg", "alice.rock", "Alice.Rock", "other");
            h.Open(p);
            h.SignIn("tok-alice");
            h.Publish("Assets/Pkg");
            var listing = BelnezaStoreClient.ListPackages().packages[0];
            // The listed hash passes even when upper-cased, so the comparison ignores case.
            Assert.NotEmpty(BelnezaStoreClient.DownloadPackage(listing.id, listing.version, listing.archiveSha.ToUpperInvariant(), null));
            // A 64-character hex string that differs from the listing must be refused.
            // Assert.Throws<Exception> requires exactly Exception, not a subclass.
            var e = Assert.Throws<Exception>(() => BelnezaStoreClient.DownloadPackage(listing.id, listing.version, new string('0', 64), null));
            Assert.Contains("archive hash does not match the store listing", e.Message);
        }
    }
}
