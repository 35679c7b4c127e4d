// Stands in for Unity's API (namespace UnityEditor) so that this tool runs outside Unity: only the members the tool calls.
// A bundle is written as UnityEngine.AssetBundle reads it; an asset's bundle is read from its .meta file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace UnityEditor
{
    public struct AssetBundleBuild
    {
        public string assetBundleName;
        public string[] assetNames;
    }

    public enum BuildAssetBundleOptions
    {
        UncompressedAssetBundle = 1,
    }

    public enum BuildTarget
    {
        StandaloneOSX = 2,
        StandaloneWindows = 5,
        iOS = 9,
        Android = 13,
    }

    public enum MessageType
    {
        None,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MenuItemAttribute : Attribute
    {
        public string menuItem;

        public MenuItemAttribute(string itemName)
        {
            menuItem = itemName;
        }
    }

    public static class BuildPipeline
    {
        /// <summary>
        /// Unlike Unity, this stub ignores the options and target and writes no .manifest file next
        /// to each bundle. The returned manifest holds nothing.
        /// </summary>
        static public AssetBundleManifest BuildAssetBundles(string outputPath, AssetBundleBuild[] builds, BuildAssetBundleOptions assetBundleOptions, BuildTarget targetPlatform)
        {
            List<string> bundleNames = new List<string>();
            foreach (AssetBundleBuild build in builds)
            {
                Dictionary<string, byte[]> assets = new Dictionary<string, byte[]>();
                foreach (string assetName in build.assetNames)
                {
                    assets.Add(assetName, File.ReadAllBytes(assetName));
                }
                string bundleName = build.assetBundleName.ToLower();
                bundleNames.Add(bundleName);
                _Write(Path.Combine(outputPath, bundleName), assets);
            }

            var manifest = new Dictionary<string, byte[]>();
            manifest.Add("AssetBundleManifest", Encoding.UTF8.GetBytes(string.Join("\n", bundleNames)));
            _Write(Path.Combine(outputPath, new DirectoryInfo(outputPath).Name), manifest);
            return new AssetBundleManifest();
        }

        static private void _Write(string path, Dictionary<string, byte[]> assets)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(assets.Count);
                foreach (var asset in assets)
                {
                    writer.Write(asset.Key);
                    writer.Write(asset.Value.Length);
                    writer.Write(asset.Value);
                }
            }
        }
    }

    public static class AssetDatabase
    {
        static public string[] GetAllAssetBundleNames()
        {
            List<string> names = new List<string>();
            foreach (var asset in _ReadMetas())
            {
                if (!names.Contains(asset.Value))
                {
                    names.Add(asset.Value);
                }
            }
            return names.ToArray();
        }

        static public string[] GetAssetPathsFromAssetBundle(string assetBundleName)
        {
            List<string> paths = new List<string>();
            foreach (var asset in _ReadMetas())
            {
                if (asset.Value == assetBundleName)
                {
                    paths.Add(asset.Key);
                }
            }
            return paths.ToArray();
        }

        /// <summary>
        /// This stub does nothing here, while Unity's Refresh imports assets changed on disk.
        /// Bundle names are therefore always read fresh from the .meta files.
        /// </summary>
        static public void Refresh()
        {
        }

        // Each asset whose .meta file has a line "assetBundleName: <name>", as its Assets/... path and that name.
        static private IEnumerable<KeyValuePair<string, string>> _ReadMetas()
        {
            string dataPath = Application.dataPath;
            foreach (string meta in Directory.GetFiles(dataPath, "*.meta", SearchOption.AllDirectories))
            {
                foreach (string line in File.ReadAllLines(meta))
                {
                    string[] pair = line.Trim().Split(':');
                    if (pair.Length == 2 && pair[0] == "assetBundleName" && pair[1].Trim() != "")
                    {
                        string path = "Assets" + meta.Substring(dataPath.Length, meta.Length - dataPath.Length - 5).Replace("\\", "/");
                        yield return new KeyValuePair<string, string>(path, pair[1].Trim());
                    }
                }
            }
        }
    }

    public class EditorWindow
    {
        static public EditorWindow focusedWindow;

        static private List<EditorWindow> windows = new List<EditorWindow>();

        /// <summary>
        /// This stub ignores the title and shows no window, unlike Unity. It reuses an open window
        /// of type T, so that window's fields keep their values between calls.
        /// </summary>
        static public T GetWindow<T>(string title) where T : EditorWindow
        {
            T window = (T)windows.Find(open => open is T);
            if (window == null)
            {
                window = Activator.CreateInstance<T>();
                windows.Add(window);
            }
            focusedWindow = window;
            return window;
        }

        /// <summary>
        /// This stub prints the text to the console instead of showing Unity's overlay in the
        /// window.
        /// </summary>
        public void ShowNotification(GUIContent notification)
        {
            Console.WriteLine(notification.text);
        }
    }

    public static class EditorGUILayout
    {
        static public string TextField(string label, string text)
        {
            return GUILayout._Ask(label + " [" + text + "]") ?? text;
        }

        static public Enum EnumPopup(string label, Enum selected)
        {
            string answer = GUILayout._Ask(label + " [" + selected + "]");
            return answer == null ? selected : (Enum)Enum.Parse(selected.GetType(), answer, true);
        }

        static public bool Toggle(string label, bool value)
        {
            string answer = GUILayout._Ask(label + " [" + value + "]");
            return answer == null ? value : bool.Parse(answer);
        }

        static public void HelpBox(string message, MessageType type)
        {
            Console.WriteLine(message);
        }

        static public void Separator()
        {
            Console.WriteLine();
        }
    }
}
