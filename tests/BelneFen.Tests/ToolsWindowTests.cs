using System.IO;
using Xunit;

namespace BelneFen.Tests
{
    /// <summary>
    /// Each test drives the editor windows through a Harness, acting on rendered text with menu,
    /// click, type and drop commands and asserting on the text returned; the Harness is disposed at
    /// the end of each test.
    /// </summary>
    public class ToolsWindowTests
    {
        // alice's project with alice.lib published at 1.0.0 and 1.1.0, and alice.lamp at 1.0.0.
        static string Published(Harness h)
        {
            var p = h.Project("author");
            Harness.Package(p, "Assets/Lib", "alice.lib", "Alice.Lib", "other");
            Harness.Package(p, "Assets/Lamp", "alice.lamp", "Alice.Lamp", "other");
            h.Open(p);
            h.SignIn("tok-alice");
            h.Publish("Assets/Lib");
            h.Publish("Assets/Lamp");
            // Setting the version again after the folder drop keeps 1.1.0 in the field for the
            // upload, so the store ends up with alice.lib at 1.0.0 and 1.1.0.
            h.Type("Version:", "1.1.0");
            h.Drop("Folder:", "Assets/Lib");
            h.Type("Version:", "1.1.0");
            Assert.Contains("alice.lib@1.1.0 uploaded.", h.Click("<Build + Upload to store>"));
            return p;
        }

        [Fact]
        public void AccountVerifiesATokenShowsARejectionAndSignsOut()
        {
            using var h = new Harness();
            h.Open(h.Project("p"));
            // A token the store rejects gives an error line, and the next sign-in with a valid
            // token still succeeds.
            Assert.Contains("(error) Token rejected (401). Generate a fresh one on the website.", h.SignIn("tok-nobody"));
            var signedIn = h.SignIn("tok-alice");
            Assert.Contains("Signed in as  Alice Adams  (@alice)  verified", signedIn);
            Assert.Contains("tok-alice", File.ReadAllText(UnityEditor.EditorPrefs.StandInFile));
            var signedOut = h.Click("<Sign out>");
            Assert.Contains("(info) Signed out.", signedOut);
            Assert.Contains("<Save & verify> (disabled)", signedOut);
            Assert.DoesNotContain("tok-alice", File.ReadAllText(UnityEditor.EditorPrefs.StandInFile));
        }

        [Fact]
        public void MyPackagesGroupsVersionsById()
        {
            using var h = new Harness();
            Published(h);
            var mine = h.Do("menu BelneFen/Belneza Tools");
            Assert.Contains("alice.lib  v1.1.0  approved  [", mine);
            // Grouping by id folds alice.lib's two uploads into one row showing 2 versions.
            Assert.Contains("alice.lib   ·   0 installs   ·   2 versions", mine);
            // The trailing newline proves the singular form: one version prints "1 version", not
            // "versions".
            Assert.Contains("alice.lamp   ·   0 installs   ·   1 version\n", mine);
            // The count here is per version, not per id: two alice.lib versions plus one
            // alice.lamp version gives 3.
            Assert.Contains("(info) 3 package(s).", h.Click("<Refresh>"));
        }

        [Fact]
        public void EditAndUpdateOpensTheLocalCopyOrPullsTheStoreVersion()
        {
            using var h = new Harness();
            Published(h);
            h.Do("menu BelneFen/Belneza Tools");
            // In the author's project the package folder already exists, so Edit & Update opens
            // the Publisher on Assets/Lib.
            var local = h.Click("<Edit & Update>");
            Assert.Contains("== Belneza Publisher ==", local);
            Assert.Contains("Folder: Assets/Lib", local);

            var other = h.Project("other");
            h.Open(other);
            h.Do("menu BelneFen/Belneza Tools");
            // A project without the package downloads the latest store version; for id alice.lib
            // it lands in Assets/#User/lib.
            var pulled = h.Click("<Edit & Update>");
            Assert.Contains("Folder: Assets/#User/lib", pulled);
            Assert.Contains("Version: \"1.1.0\"", pulled);
            Assert.Contains("\"id\": \"alice.lib\"", Harness.Read(other, "Assets/#User/lib/.somnipackage.json"));
            Assert.True(File.Exists(Path.Combine(other, "Assets/#User/lib/Scripts/LibMain.cs")));
            h.Do("focus Belneza Tools");
            Assert.Contains("Pulled alice.lib v1.1.0 into Assets/#User/lib.", h.Do("show"));

            // A folder of that name without the package's config is replaced only once the download succeeds.
            var third = h.Project("third");
            Harness.Write(third, "Assets/#User/lib/Notes.txt", "mine");
            h.Open(third);
            h.Do("menu BelneFen/Belneza Tools");
            // Pointing the store URL at port 1 makes the download fail after "Pull & overwrite" is
            // confirmed.
            System.Environment.SetEnvironmentVariable("BELNEZA_STORE_URL", "http://127.0.0.1:1");
            Assert.Contains("(error) ERROR:", h.Click("<Edit & Update>", "Pull & overwrite"));
            Assert.Equal("mine", Harness.Read(third, "Assets/#User/lib/Notes.txt"));
        }

        [Fact]
        public void DeleteRemovesThePackageFromTheStoreAndReloads()
        {
            using var h = new Harness();
            Published(h);
            h.Do("menu BelneFen/Belneza Tools");
            // Index 1 picks the second Delete button, the alice.lamp row; cancelling leaves the
            // row listed.
            Assert.Contains("alice.lamp  v1.0.0", h.Click("<Delete>", 1, "Cancel"));
            var deleted = h.Click("<Delete>", 1, "Delete");
            Assert.DoesNotContain("alice.lamp  v1.0.0", deleted);
            Assert.Contains("(info) 2 package(s).", deleted);
            h.Do("menu BelneFen/BelneFen");
            // The BelneFen window reports 1 after the delete, while the Tools window reports 2,
            // since the two remaining entries are both alice.lib versions.
            Assert.Contains("(info) 1 package(s).", h.Click("<Refresh>"));
        }

        [Fact]
        public void CheckReportsUpToDate()
        {
            // The constructor argument is the tools version the store advertises; here it matches
            // the installed v1.2.18, so no update is offered.
            using var h = new Harness("1.2.18");
            h.Open(h.Project("p"));
            h.Do("menu BelneFen/Belneza Tools");
            var check = h.Click("<Check>");
            Assert.Contains("Installed v1.2.18   ·   up to date", check);
            Assert.Contains("(info) You're on the latest version (v1.2.18).", check);
        }

        [Fact]
        public void NewerToolsShowTheBannerEverywhereAndUpdateStopsAtTheSignature()
        {
            using var h = new Harness("1.3.0");
            h.Open(h.Project("p"));
            // Waiting lets the startup update check finish, so the banner is already in place when
            // each window opens.
            h.Do("wait 1");
            foreach (var menu in new[] { "BelneFen/BelneFen", "BelneFen/Belneza Publisher", "BelneFen/Belneza Tools" })
                Assert.Contains("Update available: v1.3.0  (you have v1.2.18)  [1] <Update>", h.Do("menu " + menu));
            var check = h.Click("<Check>");
            Assert.Contains("Installed v1.2.18   ·   v1.3.0 available", check);
            Assert.Contains("Faster installs", check);
            var update = h.Click("<Update Belneza Tools>");
            // Without a signature the update stops before anything is imported.
            Assert.Contains("(error) Update aborted: the store did not provide a signature for the tools package.", update);
            Assert.DoesNotContain("[import package]", update);
        }
    }
}
