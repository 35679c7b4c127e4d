// Stands in for Unity's API (namespace UnityEngine) so that this tool runs outside Unity: only the members the tool calls.
// An asset bundle here is a plain file: a count, then each asset's name and bytes. The stand-in does not trace
// references between assets, so AssetBundleManifest answers no dependencies. The GUI works from the console.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        static public string dataPath
        {
            get { return Directory.GetCurrentDirectory().Replace("\\", "/") + "/Assets"; }
        }
    }

    public class Object
    {
    }

    public class AssetBundleManifest : Object
    {
        public string[] GetAllDependencies(string assetBundleName)
        {
            return new string[0];
        }
    }

    public class AssetBundle : Object
    {
        private Dictionary<string, byte[]> assets = new Dictionary<string, byte[]>();

        static public AssetBundle LoadFromFile(string path)
        {
            AssetBundle bundle = new AssetBundle();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                for (int i = reader.ReadInt32(); i > 0; --i)
                {
                    bundle.assets.Add(reader.ReadString(), reader.ReadBytes(reader.ReadInt32()));
                }
            }
            return bundle;
        }

        public string[] GetAllAssetNames()
        {
            List<string> names = new List<string>();
            foreach (string name in assets.Keys)
            {
                if (!name.EndsWith(".unity"))
                {
                    names.Add(name.ToLower());
                }
            }
            return names.ToArray();
        }

        public string[] GetAllScenePaths()
        {
            return new List<string>(assets.Keys).FindAll(name => name.EndsWith(".unity")).ToArray();
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return assets.ContainsKey(name) && typeof(T) == typeof(AssetBundleManifest) ? (T)(Object)new AssetBundleManifest() : null;
        }

        /// <summary>
        /// Ignores unloadAllLoadedObjects and only drops the bytes; with true, Unity also destroys
        /// objects loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            assets.Clear();
        }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public static class GUILayout
    {
        static public bool Button(string text)
        {
            return _Ask(text + " (y)") == "y";
        }

        // Writes the prompt and reads the user's answer: null for an empty line or the end of input.
        static internal string _Ask(string prompt)
        {
            Console.Write(prompt + " ");
            string answer = Console.ReadLine();
            return string.IsNullOrEmpty(answer) ? null : answer.Trim();
        }
    }
}
