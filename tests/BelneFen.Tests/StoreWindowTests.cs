using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BelneFen.Tests
{
    /// The Store window's jobs, on a user's project, against packages alice published through the Publisher.
    public class StoreWindowTests
    {
        /// <summary>
        /// The same asmdef and GUID are written into both projects, so a reference made in the
        /// author project can be matched by GUID in the user project.
        /// </summary>
        const string Utils = "{\n    \"name\": \"Common.Utils\",\n    \"references\": []\n}\n";
        const string UtilsGuid = "0d8c3a5e2b7f4c1e9a6b5d4c3b2a1f00";

        // A shared assembly that both projects have, with its GUID.
        static void AddUtils(string project)
        {
            Harness.Write(project, "Assets/Common/Common.Utils.asmdef", Utils);
            Harness.Write(project, "Assets/Common/Common.Utils.asmdef.meta", "fileFormatVersion: 2\nguid: " + UtilsGuid + "\n");
        }

        // alice.lib (world script), alice.app (world script, needs alice.lib, its asmdef uses Common.Utils)
        // and alice.tree (standalone, with a screenshot).
        static string PublishPackages(Harness h)
        {
            var author = h.Project("author");
            AddUtils(author);
            Harness.Package(author, "Assets/Lib", "alice.lib", "Alice.Lib", "world-script");
            // AppMain uses a type from Alice.Lib, so rebasing has to rewrite this using line as
            // well as the namespace.
            Harness.Package(author, "Assets/App", "alice.app", "Alice.App", "world-script", deps: "{\"id\":\"alice.lib\",\"versionRange\":\">=1.0.0\"}",
                script: "using Alice.Lib;\nnamespace Alice.App\n{\n    public class AppMain { LibMain lib; }\n}\n");
            // On install this asmdef is not copied. Its Common.Utils reference is offered for the
            // world asmdef instead.
            Harness.Write(author, "Assets/App/Alice.App.asmdef", "{\n    \"name\": \"Alice.App\",\n    \"references\": [\"Common.Utils\"]\n}\n");
            Harness.Package(author, "Assets/Tree", "alice.tree", "Alice.Tree", "other");
            var shot = new UnityEngine.Texture2D(64, 48);
            // A blank 64x48 PNG, shown later on the tree card as "<image 64x48>".
            File.WriteAllBytes(Path.Combine(author, "Assets/Tree/shot.png"), UnityEngine.ImageConversion.EncodeToPNG(shot));
            h.Open(author);
            h.SignIn("tok-alice");
            h.Publish("Assets/Lib");
            h.Publish("Assets/App");
            Assert.Contains("Folder: Assets/Tree", h.Drop("Folder:", "Assets/Tree"));
            // The tree is published by hand so its screenshot can be set through the Texture2D
            // field first.
            h.Drop("Texture2D:", "Assets/Tree/shot.png");
            Assert.Contains("alice.tree@1.0.0 uploaded.", h.Click("<Build + Upload to store>"));
            return author;
        }

        // alice's world scripts, one folder each: "Lamp" is alice.lamp in Assets/Lamp.
        static string PublishWorldScripts(Harness h, params string[] names)
        {
            var author = h.Project("author");
            foreach (var n in names) Harness.Package(author, "Assets/" + n, "alice." + n.ToLowerInvariant(), "Alice." + n, "world-script");
            h.Open(author);
            h.SignIn("tok-alice");
            foreach (var n in names) h.Publish("Assets/" + n);
            return author;
        }

        static string UserProject(Harness h)
        {
            var user = h.Project("user");
            // The world's root namespace is DorranixSpace.Worlds.Forest, in Assets/World.
            // World-script packages install under Assets/World/BelnezaPackages.
            Harness.World(user, "Assets/World", "DorranixSpace.Worlds.Forest", "Forest.World");
            AddUtils(user);
            h.Open(user);
            h.Do("menu BelneFen/BelneFen");
            // The window lists nothing until Refresh fetches the listing.
            h.Click("<Refresh>");
            return user;
        }

        [Fact]
        public void BrowseListsCardsAndFiltersThem()
        {
            using var h = new Harness();
            PublishPackages(h);
            // This project has no world asmdef, so the cards offer Install disabled with "needs a
            // world".
            h.Open(h.Project("user"));
            Assert.Contains("No packages loaded.", h.Do("menu BelneFen/BelneFen"));
            var all = h.Click("<Refresh>");
            Assert.Contains("(info) 3 package(s).", all);
            Assert.Contains("<Install> (disabled)  needs a world", all);
            Assert.Contains("<image 64x48>\nalice.tree  v1.0.0  other  by alice\nalice.tree\nAbout alice.tree\n0 installs   ·   ", all);
            // After the install count comes the archive size in KB with one decimal, then "no
            // ratings" and the numbered Install button.
            Assert.Matches(@"alice\.tree[\s\S]*installs   ·   \d+\.\d KB  no ratings  \[\d+\] <Install>", all);
            // Filtering ignores case and also searches the description, as "about alice.lib"
            // shows. "alice" matches all three cards.
            var byName = h.Type("text:", "TREE");
            Assert.Contains("alice.tree  v1.0.0", byName);
            Assert.DoesNotContain("alice.lib  v1.0.0", byName);
            Assert.Contains("alice.lib  v1.0.0", h.Type("text:", "about alice.lib"));
            Assert.Equal(3, Regex.Matches(h.Type("text:", "alice"), "by alice").Count);
            Assert.Contains("No matches.", h.Type("text:", "zzz"));
        }

        [Fact]
        public void PinningAWorldTheInstallerAcceptsReportsNoError()
        {
            using var h = new Harness();
            var p = h.Project("p");
            Harness.World(p, "Assets/Forest", "DorranixSpace.Worlds.Forest", "Forest.World");
            Harness.World(p, "Assets/Lake", "DorranixSpace.Worlds.Lake", "Lake.World");
            h.Open(p);
            Assert.Contains("[1] <Forest  ▾>", h.Do("menu BelneFen/BelneFen"));
            // Dropping an asmdef pins that world, and the ● marks the pin. Lake's root namespace
            // starts with DorranixSpace.Worlds., so no error is printed.
            var pinned = h.Drop("AssemblyDefinitionAsset:", "Assets/Lake/Lake.World.asmdef");
            Assert.Contains("[1] <● Lake  ▾>", pinned);
            // The install target is the pinned world's folder plus /BelnezaPackages.
            Assert.Contains("(info) World pinned: DorranixSpace.Worlds.Lake  ->  installs to Assets/Lake/BelnezaPackages", pinned);
            Assert.DoesNotContain("(error)", pinned);
        }

        [Fact]
        public void WorldMenuPinsAndFixWorldNamespaceRewritesTheAsmdef()
        {
            using var h = new Harness();
            var p = h.Project("p");
            Harness.World(p, "Assets/Forest", "DorranixSpace.Worlds.Forest", "Forest.World");
            Harness.World(p, "Assets/Old", "Acme.Old", "Acme.Old");
            h.Open(p);
            h.Do("menu BelneFen/BelneFen");
            var odd = h.Drop("AssemblyDefinitionAsset:", "Assets/Old/Acme.Old.asmdef");
            // A root namespace outside DorranixSpace.Worlds. is still pinned, but the window shows
            // an error and says installs are blocked until the namespace changes.
            Assert.Contains("(error) Pinned Acme.Old — note: its root doesn't start with DorranixSpace.Worlds.", odd);
            Assert.Contains("Somnium needs 'DorranixSpace.Worlds.*' before packages can install.", odd);
            var fixedUp = h.Click("<Fix world namespace>");
            // The world-namespace button prefixes the old root: "Acme.Old" becomes
            // "DorranixSpace.Worlds.Acme.Old", written into the asmdef.
            Assert.Contains("World Root Namespace set to 'DorranixSpace.Worlds.Acme.Old'", fixedUp);
            Assert.Contains("\"rootNamespace\": \"DorranixSpace.Worlds.Acme.Old\"", Harness.Read(p, "Assets/Old/Acme.Old.asmdef"));
            // Clicking the ▾ control opens the world menu, and the answer picks the Forest entry.
            // Entries read "root   (folder)", and a ✓ marks the world in use before the pick.
            var menu = h.Click("▾>", "DorranixSpace.Worlds.Forest   (Assets/Forest)");
            Assert.Contains("✓ DorranixSpace.Worlds.Acme.Old   (Assets/Old)", menu);
            Assert.Contains("World pinned: DorranixSpace.Worlds.Forest  ->  installs to Assets/Forest/BelnezaPackages", menu);
            // Choosing Auto-detect drops the pin and reports the world it detects.
            Assert.Contains("Auto-detect  ->  DorranixSpace.Worlds.Acme.Old", h.Click("▾>", "Auto-detect"));
        }

        [Fact]
        public void InstallResolvesDependenciesRebasesIntoTheWorldAndOffersReferences()
        {
            using var h = new Harness();
            PublishPackages(h);
            var user = UserProject(h);
            // Skip 1 is alice.app's Install button. "Install" confirms the dependency list, and
            // "Add references" accepts the asmdef references.
            var done = h.Click("<Install>", 1, "Install", "Add references");
            Assert.Contains("Required dependencies:\n    • alice.lib v1.0.0", done);
            // Common.Utils is offered exactly once.
            Assert.Single(Regex.Matches(done, "• Common.Utils"));
            Assert.Contains("Installed alice.app@1.0.0 + 1 dependency(ies)", done);
            // The namespace to import is the world root plus ".Pkg_" plus the id with its dot
            // replaced: alice.app gives Pkg_alice_app.
            Assert.Contains("[clipboard] using DorranixSpace.Worlds.Forest.Pkg_alice_app;", done);
            var script = Harness.Read(user, "Assets/World/BelnezaPackages/alice.app/Scripts/AppMain.cs");
            Assert.Contains("using DorranixSpace.Worlds.Forest.Pkg_alice_lib;\nnamespace DorranixSpace.Worlds.Forest.Pkg_alice_app", script);
            // The package asmdef is dropped, and its reference moves onto the world asmdef as
            // "GUID:" plus Common.Utils' GUID.
            Assert.False(File.Exists(Path.Combine(user, "Assets/World/BelnezaPackages/alice.app/Alice.App.asmdef")));
            Assert.Contains("\"GUID:" + UtilsGuid + "\"", Harness.Read(user, "Assets/World/Forest.World.asmdef"));
            // installed.json lists the dependency too, and records each package's baked namespace.
            var lockFile = Harness.Read(user, "Assets/World/BelnezaPackages/installed.json");
            Assert.Contains("\"id\": \"alice.lib\"", lockFile);
            Assert.Contains("\"bakedNamespace\": \"DorranixSpace.Worlds.Forest.Pkg_alice_app\"", lockFile);

            // With lib and app installed, the first Install button left is alice.tree's. Category
            // "other" installs standalone and keeps its own namespace.
            var standalone = h.Click("<Install>", "Install");
            Assert.Contains("Installed alice.tree@1.0.0. Installed to Assets/BelneFen/Imported (standalone, not tied to a world).", standalone);
            Assert.Contains("namespace Alice.Tree", Harness.Read(user, "Assets/BelneFen/Imported/alice.tree/Scripts/TreeMain.cs"));
        }

        [Fact]
        public void InstallRefusesDependencyRangesThatConflict()
        {
            using var h = new Harness();
            var author = h.Project("author");
            Harness.Package(author, "Assets/Lib", "alice.lib", "Alice.Lib", "world-script");
            // alice.mid needs alice.lib at exactly 2.0.0, while alice.top needs exactly 1.0.0 and
            // also any alice.mid.
            Harness.Package(author, "Assets/Mid", "alice.mid", "Alice.Mid", "world-script", deps: "{\"id\":\"alice.lib\",\"versionRange\":\"2.0.0\"}");
            Harness.Package(author, "Assets/Top", "alice.top", "Alice.Top", "world-script",
                deps: "{\"id\":\"alice.lib\",\"versionRange\":\"1.0.0\"},{\"id\":\"alice.mid\",\"versionRange\":\"*\"}");
            h.Open(author);
            h.SignIn("tok-alice");
            h.Publish("Assets/Lib");
            // The config is rewritten to 2.0.0 and published again, so the store holds both lib
            // versions.
            Harness.Package(author, "Assets/Lib", "alice.lib", "Alice.Lib", "world-script", "2.0.0");
            h.Publish("Assets/Lib");
            h.Publish("Assets/Mid");
            Assert.Contains("alice.top@1.0.0 uploaded.", h.Publish("Assets/Top"));

            var user = UserProject(h);
            // Only alice.top's requirements can conflict, so this first Install button belongs to
            // its card. The conflict is found before any confirming dialog, so no answer is
            // queued.
            Assert.Contains("(error) ERROR: Version conflict on alice.lib: 1.0.0 does not satisfy '2.0.0'.", h.Click("<Install>"));
            // After the refusal no package folder exists, so nothing was written.
            Assert.False(Directory.Exists(Path.Combine(user, "Assets/World/BelnezaPackages")));
        }

        [Fact]
        public void UpdateReplacesTheInstalledVersionAndKeepsItsGuids()
        {
            using var h = new Harness();
            var author = PublishPackages(h);
            var user = UserProject(h);
            h.Click("<Install>", "Install");
            string meta = "Assets/BelneFen/Imported/alice.tree/Scripts/TreeMain.cs.meta";
            // The installed script's meta is read now, so its GUID can be compared after the
            // update.
            string guid = Harness.Read(user, meta);

            // The author's script gets a new GUID in 1.1.0.
            File.Delete(Path.Combine(author, "Assets/Tree/Scripts/TreeMain.cs.meta"));
            Harness.Write(author, "Assets/Tree/.somnipackage.json", Harness.Read(author, "Assets/Tree/.somnipackage.json").Replace("\"1.0.0\"", "\"1.1.0\""));
            // The script body changes, so the update can be seen in the installed copy.
            Harness.Write(author, "Assets/Tree/Scripts/TreeMain.cs", "namespace Alice.Tree\n{\n    public class TreeMain { public int Height; }\n}\n");
            h.Open(author);
            Assert.Contains("alice.tree@1.1.0 uploaded.", h.Publish("Assets/Tree"));

            h.Open(user);
            h.Do("menu BelneFen/BelneFen");
            var listed = h.Click("<Refresh>");
            // The card marks an update once the listing's version is newer than the installed one.
            Assert.Contains("alice.tree  v1.1.0  update  other", listed);
            Assert.Contains("Updated alice.tree to v1.1.0.", h.Click("<Update to v1.1.0>", "Update"));
            Assert.Contains("public int Height;", Harness.Read(user, "Assets/BelneFen/Imported/alice.tree/Scripts/TreeMain.cs"));
            // The update keeps the GUIDs of the installed copy even though the author's GUID
            // changed.
            Assert.Equal(guid, Harness.Read(user, meta));
            Assert.Contains("\"version\": \"1.1.0\"", Harness.Read(user, "Assets/BelneFen/Imported/installed.json"));
        }

        [Fact]
        public void UpdateInstallsAddedDependenciesAndKeepsTheOldVersionWhenRefused()
        {
            using var h = new Harness();
            var author = PublishWorldScripts(h, "Lamp", "Bulb");
            var user = UserProject(h);
            // The second Install button here belongs to alice.lamp, as the paths checked later
            // show.
            h.Click("<Install>", 1, "Install");

            // 1.1.0 needs alice.bulb; 1.2.0 adds an editor script outside an Editor folder.
            string bulb = "{\"id\":\"alice.bulb\",\"versionRange\":\">=1.0.0\"}";
            // Rewriting the config adds a dependency on alice.bulb and moves the version to 1.1.0.
            Harness.Package(author, "Assets/Lamp", "alice.lamp", "Alice.Lamp", "world-script", "1.1.0", bulb);
            h.Open(author);
            h.Publish("Assets/Lamp");
            h.Open(user);
            h.Do("menu BelneFen/BelneFen");
            h.Click("<Refresh>");
            Assert.Contains("Updated alice.lamp to v1.1.0.", h.Click("<Update to v1.1.0>", "Update"));
            string lockPath = "Assets/World/BelnezaPackages/installed.json";
            // The update installed the newly required alice.bulb without any extra dialog answer.
            Assert.Contains("\"id\": \"alice.bulb\"", Harness.Read(user, lockPath));

            Harness.Package(author, "Assets/Lamp", "alice.lamp", "Alice.Lamp", "world-script", "1.2.0", bulb);
            // An editor script placed in Scripts/ rather than an Editor folder makes the installer
            // refuse the 1.2.0 update.
            Harness.Write(author, "Assets/Lamp/Scripts/LampMenu.cs", "using UnityEditor;\nnamespace Alice.Lamp\n{\n    static class LampMenu { }\n}\n");
            h.Open(author);
            h.Publish("Assets/Lamp");
            h.Open(user);
            h.Do("menu BelneFen/BelneFen");
            h.Click("<Refresh>");
            Assert.Contains("editor-only scripts that are not inside an 'Editor' folder", h.Click("<Update to v1.2.0>", "Update"));
            Assert.True(File.Exists(Path.Combine(user, "Assets/World/BelnezaPackages/alice.lamp/Scripts/LampMain.cs")));
            // After the refusal the 1.1.0 files and lock entry remain.
            Assert.Contains("\"version\": \"1.1.0\"", Harness.Read(user, lockPath));
        }

        [Fact]
        public void UninstallIsRefusedWhileAnotherPackageUsesIt()
        {
            using var h = new Harness();
            PublishPackages(h);
            var user = UserProject(h);
            // "Skip" declines the asmdef reference dialog that follows the install confirmation.
            h.Click("<Install>", 1, "Install", "Skip");
            // The second Uninstall is alice.lib's, and it is refused while alice.app depends on
            // it. Once app is removed, lib can go, and the empty BelnezaPackages folder is
            // deleted.
            Assert.Contains("(error) ERROR: alice.lib is used by: alice.app. Uninstall those first.", h.Click("<Uninstall>", 1));
            Assert.Contains("Uninstalled alice.app.", h.Click("<Uninstall>"));
            Assert.Contains("Uninstalled alice.lib.", h.Click("<Uninstall>"));
            Assert.False(Directory.Exists(Path.Combine(user, "Assets/World/BelnezaPackages")));
        }

        [Fact]
        public void UninstallIsNotRefusedByAPackageWhoseIdOnlyStartsTheSame()
        {
            using var h = new Harness();
            PublishWorldScripts(h, "Tool", "Toolkit");
            UserProject(h);
            h.Click("<Install>", "Install");
            h.Click("<Install>", "Install");
            // alice.toolkit begins with "alice.tool", so uninstalling alice.tool must compare
            // whole ids, not prefixes.
            Assert.Contains("Uninstalled alice.tool.", h.Click("<Uninstall>", 1));
        }

        [Fact]
        public void RatingAnInstalledPackageShowsTheNewAverage()
        {
            using var h = new Harness();
            PublishPackages(h);
            UserProject(h);
            h.Click("<Install>", "Install");
            // Signing in switches to the Tools window, so the Store window is opened again
            // afterwards.
            h.SignIn("tok-bob");
            h.Do("menu BelneFen/BelneFen");
            // Skip 3 picks the fourth star control, which gives a 4/5 rating. With one vote the
            // average reads 4.0.
            var rated = h.Do("click " + h.N("] ☆", 3));
            Assert.Contains("★  ★  ★  ★  ☆  4.0  (1)", rated);
            Assert.Contains("Your rating  [", rated);
            Assert.Contains("(4/5)", rated);
            Assert.Contains("Rated alice.tree 4/5.", rated);
        }
    }
}
