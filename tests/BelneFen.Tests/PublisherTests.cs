/*
 * Tests the Publisher window. Every test starts from the same author project, built by Project: a
 * Lamp folder with scripts in Alice.Lamp.Core and Alice.Lamp.Ui, and a prefab that refers by GUID
 * to a material in Assets/Shared. The helper then signs in as alice and opens the Publisher. Each
 * test drops Assets/Lamp onto the Folder field and drives the screen with typed, picked and
 * clicked controls. It then checks the printed text and the files written, meaning the folder's
 * .somnipackage.json, copied dependencies, a built .somnipkg zip or a captured PNG.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace BelneFen.Tests
{
    public class PublisherTests
    {
        // A package folder whose prefab uses a material outside it, and a second script outside its namespace.
        static string Project(Harness h)
        {
            var p = h.Project("author");
            Harness.Write(p, "Assets/Shared/Wood.mat", "%YAML 1.1\nMaterial:\n  m_Name: Wood\n");
            // This GUID matches the one in Lamp.prefab, and that is how the builder links the
            // prefab to Wood.mat, which lies outside the package folder.
            Harness.Write(p, "Assets/Shared/Wood.mat.meta", "fileFormatVersion: 2\nguid: 6f0b1e2d3c4b5a69788796a5b4c3d2e1\n");
            Harness.Write(p, "Assets/Lamp/Core/Lamp.cs", "namespace Alice.Lamp.Core\n{\n    public class Lamp { }\n}\n");
            Harness.Write(p, "Assets/Lamp/Ui/LampUi.cs", "namespace Alice.Lamp.Ui\n{\n    public class LampUi { }\n}\n");
            Harness.Write(p, "Assets/Lamp/Lamp.prefab", "%YAML 1.1\nMeshRenderer:\n  m_Materials:\n  - {fileID: 2100000, guid: 6f0b1e2d3c4b5a69788796a5b4c3d2e1, type: 2}\n");
            h.Open(p);
            // Signs in before the Publisher opens; once signed out, the upload button shows as
            // disabled (see the upload test).
            h.SignIn("tok-alice");
            h.Do("menu BelneFen/Belneza Publisher");
            return p;
        }

        [Fact]
        public void PackageDetailsAreDerivedEditedAndSaved()
        {
            using var h = new Harness();
            var p = Project(h);
            // Before any edit, the details are filled in from the dropped folder and the signed-in
            // user. The expected values pair alice with Lamp, and the category starts as "other".
            var details = h.Drop("Folder:", "Assets/Lamp");
            Assert.Contains("Title: \"Lamp\"", details);
            Assert.Contains("Package ID: \"alice.lamp\"", details);
            Assert.Contains("Version: \"1.0.0\"", details);
            Assert.Contains("Script namespace: \"Alice.Lamp\"", details);
            Assert.Contains("Category: other", details);
            h.Type("Title:", "Desk Lamp");
            h.Type("textarea:", "A lamp.");
            // The picked label "world asset" is saved as the slug "world-asset".
            h.Pick("Category:", "world asset");
            h.Type("Version:", "2.0.0");
            h.Click("Dependencies (0)");
            h.Click("<Add dependency>");
            h.Type("text:", "bob.bulb");
            // A dependency row has two "text:" fields. Skip 1 targets the second, the version
            // range, and the count already reads 1 after the id is typed.
            Assert.Contains("Dependencies (1)", h.Type("text:", ">=1.2.0", 1));
            // The config is read only after focus moves to another window; the test expects every
            // edit to be in the file by then.
            h.Do("focus Belneza Tools");
            var saved = Harness.Read(p, "Assets/Lamp/.somnipackage.json");
            Assert.Contains("\"name\": \"Desk Lamp\"", saved);
            Assert.Contains("\"description\": \"A lamp.\"", saved);
            Assert.Contains("\"category\": \"world-asset\"", saved);
            Assert.Contains("\"version\": \"2.0.0\"", saved);
            // The file is indented JSON, and each dependency is saved as an id plus a
            // versionRange.
            Assert.Contains("\"id\": \"bob.bulb\",\n      \"versionRange\": \">=1.2.0\"", saved);
        }

        [Fact]
        public void BuildToDiskBringsOutsideAssetsInAndSavesThePackage()
        {
            using var h = new Harness();
            var p = Project(h);
            h.Drop("Folder:", "Assets/Lamp");
            string file = Path.Combine(h.Root, "lamp.somnipkg");
            // The answers are queued in order. "Bring them in" goes to the dialog about assets
            // from outside the folder, and the file path goes to the save dialog.
            var built = h.Click("<Build .somnipkg", "Bring them in", file);
            Assert.Contains("• Wood.mat  (used by Lamp.prefab)", built);
            Assert.Contains("Built alice.lamp@1.0.0 (", built);
            // With the namespace narrowed to Alice.Lamp.Core, Ui/LampUi.cs falls outside it and is
            // reported. The second build needs only the save path, because Wood.mat was copied in
            // by the first build.
            Assert.Contains("Ui/LampUi.cs declares namespace Alice.Lamp.Ui", h.Type("Script namespace:", "Alice.Lamp.Core") + h.Click("<Build .somnipkg", file));
            // Bringing an outside asset in copies it under the package folder's Dependencies/
            // subfolder.
            Assert.True(File.Exists(Path.Combine(p, "Assets/Lamp/Dependencies/Wood.mat")));
            using var zip = ZipFile.OpenRead(file);
            var names = zip.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("manifest.json", names);
            // In the archive, manifest.json sits at the root, the package files sit under files/
            // relative to the folder with their metas, and the Publisher config is left out.
            Assert.Contains("files/Dependencies/Wood.mat.meta", names);
            Assert.Contains("files/Core/Lamp.cs", names);
            Assert.DoesNotContain("files/.somnipackage.json", names);
        }

        [Fact]
        public void BuildRefusesAConfigTheInstallerWouldRefuse()
        {
            using var h = new Harness();
            Project(h);
            h.Drop("Folder:", "Assets/Lamp");
            h.Type("Package ID:", "Alice Lamp");
            // Do asserts that every queued answer was consumed, so a dialog did take "Publish
            // anyway". The build still ends in this error for an id the installer would refuse.
            Assert.Contains("(error) ERROR: Package ID 'Alice Lamp' is not valid", h.Click("<Build .somnipkg", "Publish anyway"));
            h.Type("Package ID:", "alice.lamp");
            // The segment "3D" begins with a digit, so it is not a C# identifier.
            h.Type("Script namespace:", "Alice.3D");
            Assert.Contains("(error) ERROR: Script namespace 'Alice.3D' is not a valid C# namespace.", h.Click("<Build + Upload", "Publish anyway"));
        }

        [Fact]
        public void UploadNeedsAVerifiedTokenAndSendsThePackageWithItsScreenshot()
        {
            using var h = new Harness();
            Project(h);
            h.Do("menu BelneFen/Belneza Tools");
            // Project left alice signed in, so she signs out first to see the disabled upload
            // button.
            h.Click("<Sign out>");
            h.Do("menu BelneFen/Belneza Publisher");
            Assert.Contains("<Build + Upload to store> (disabled)", h.Drop("Folder:", "Assets/Lamp"));
            h.SignIn("tok-alice");
            h.Do("menu BelneFen/Belneza Publisher");
            h.Type("Package ID:", "alice.lamp");
            h.Click("<Capture Scene view>");
            var sent = h.Click("<Build + Upload to store>", "Publish anyway");
            Assert.Contains("alice.lamp@1.0.0 uploaded.\nStatus: approved", sent);
            h.Do("menu BelneFen/BelneFen");
            // The Store card shows the captured 1280x720 image, the stub Camera's default pixel
            // size.
            Assert.Contains("<image 1280x720>\nLamp  v1.0.0  other  by alice", h.Click("<Refresh>"));
        }

        [Fact]
        public void CaptureSceneViewSavesThePreviewAsTheScreenshot()
        {
            using var h = new Harness();
            var p = Project(h);
            h.Drop("Folder:", "Assets/Lamp");
            var shot = h.Click("<Capture Scene view>");
            // A capture saves belneza-preview.png inside the package folder, pings it and places
            // it in the Texture2D field.
            Assert.Contains("[ping] Assets/Lamp/belneza-preview.png", shot);
            Assert.Contains("Captured Scene view (1280x720)  ->  Assets/Lamp/belneza-preview.png", shot);
            Assert.Contains("Texture2D: Assets/Lamp/belneza-preview.png", shot);
            var png = new UnityEngine.Texture2D(2, 2);
            // LoadImage resizes the 2x2 texture to the decoded image's size, which is why width
            // and height can be compared afterwards.
            Assert.True(UnityEngine.ImageConversion.LoadImage(png, File.ReadAllBytes(Path.Combine(p, "Assets/Lamp/belneza-preview.png"))));
            Assert.Equal((1280, 720), (png.width, png.height));
            // The capture also records the screenshot path in the folder's config.
            Assert.Contains("\"screenshotPath\": \"Assets/Lamp/belneza-preview.png\"", Harness.Read(p, "Assets/Lamp/.somnipackage.json"));
        }
    }
}
