/*
 * An editor window that collects bundle-build settings and runs a two-step asset bundle export.
 * Each OnGUI pass redraws the fields, writes the edited values back into instance fields and
 * recomputes the output folder from the selected platform. The button calls Package.Make and then
 * Package.GenerateConfiguration with the same folder, platform and extension.
 */
using System.IO;
using UnityEngine;
using UnityEditor;

namespace VellaNo.Service.AssetManager
{
    public class AssetManagerEditor : EditorWindow
    {
        [MenuItem("VellaNo/AssetManager")]
        public static void ShowServiceEditor()
        {
            GetWindow<AssetManagerEditor>("AssetManager");
        }

        private AssetPlatform platform = AssetPlatform.Windows;
        private BuildAssetBundleOptions bundleOptions = BuildAssetBundleOptions.UncompressedAssetBundle;
        private string bundleExtension = ".ab";
        /// <summary>
        /// Semicolon-separated folder prefixes relative to Assets/Resources, such as "UI;Audio"; an
        /// empty string matches nothing.
        /// </summary>
        private string keepFolders = "";
        private string ignoreFolders = "";
        private string version = "1.0.0.0";
        private bool binarize = true;

        public void OnGUI()
        {
            EditorGUILayout.HelpBox("VellaNo AssetManager Service: Generate Asset Bundle", MessageType.None);

            platform = (AssetPlatform)EditorGUILayout.EnumPopup("Platform:", platform);
            bundleOptions = (BuildAssetBundleOptions)EditorGUILayout.EnumPopup("Bundle Options:", bundleOptions);
            // Rebuilt on every repaint, so changing the platform moves the output, e.g. Windows
            // gives <project>/VellaNo.Output/AssetManager/Windows. The last folder name equals the
            // platform name, which is the file name GenerateConfiguration looks for as the
            // manifest bundle.
            targetPath = Path.Combine(Application.dataPath, "../VellaNo.Output/AssetManager/" + platform.ToString());
            bundleExtension = EditorGUILayout.TextField("Bundle Extension:", bundleExtension);
            keepFolders = EditorGUILayout.TextField("Keep Folders:", keepFolders);
            ignoreFolders = EditorGUILayout.TextField("Ignore Folders:", ignoreFolders);
            version = EditorGUILayout.TextField("Version:", version);
            binarize = EditorGUILayout.Toggle("Binarize", binarize);

            EditorGUILayout.Separator();

            if (GUILayout.Button("Generate Asset Bundles..."))
            {
                _GenerateAssetBundles();
            }

            EditorGUILayout.Separator();
        }

        private void _GenerateAssetBundles()
        {
            // Make must run first, because it wipes and rebuilds the folder that
            // GenerateConfiguration then scans.
            Package.Make(targetPath, bundleOptions, platform, bundleExtension, keepFolders, ignoreFolders);
            Package.GenerateConfiguration(version, targetPath, platform, bundleExtension, binarize);

            ShowNotification(new GUIContent("Generating Asset Bundles completed."));
        }

        private string targetPath;
    }
}
