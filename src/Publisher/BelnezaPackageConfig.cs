using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BelneFen.Shared;

namespace BelneFen.Publisher
{
    /// A package folder's publishing details, kept beside its assets in .somnipackage.json.
    [Serializable]
    public class BelnezaPackageConfig
    {
        public const string FileName = ".somnipackage.json";

        public string id;
        public string name;
        public string version = "1.0.0";
        public string authorUsername;
        public string authorDisplayName;
        public string description = "";
        public string category = "other";
        public string sourceNamespace;
        public string screenshotPath;
        public List<Dep> dependencies = new List<Dep>();

        [Serializable]
        public class Dep
        {
            public string id = "";
            public string versionRange = "*";
        }

        // The store's categories. world-asset and world-script are baked into a world on install;
        // the others install standalone.
        public static readonly string[] CategoryIds = { "world-asset", "world-script", "shader", "pack", "level-design", "other" };
        // GUIContent, since EditorGUILayout.Popup takes a GUIContent label only with GUIContent options.
        public static readonly GUIContent[] CategoryLabels = Array.ConvertAll(CategoryIds, c => new GUIContent(BelnezaStyle.CategoryLabel(c)));

        /// The folder's saved config, or a new one when it has none.
        public static BelnezaPackageConfig Load(string folder)
        {
            string path = Path.Combine(folder, FileName);
            return File.Exists(path) ? JsonUtility.FromJson<BelnezaPackageConfig>(File.ReadAllText(path)) : new BelnezaPackageConfig();
        }

        public void Save(string folder)
        {
            File.WriteAllText(Path.Combine(folder, FileName), JsonUtility.ToJson(this, true));
        }
    }
}
