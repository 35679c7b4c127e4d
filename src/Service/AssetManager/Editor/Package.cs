/*
 * Exports everything under Assets/Resources into an output folder, then writes a catalogue of that
 * folder. Make clears the folder. It copies files under the keep prefixes as-is and builds each
 * named AssetBundle from the editor. Every other file not already in a named bundle becomes its
 * own bundle. GenerateConfiguration must run next. It opens the manifest bundle named after the
 * platform and records every output file as a bundle or raw pack with its MD5 and size. It maps
 * asset paths and scene names to packs, serializes the result and deletes the manifest. OnCommand
 * runs both steps from command-line arguments.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEditor;
using UnityEngine;

namespace VellaNo.Service.AssetManager
{
    public sealed class Package
    {
        //======================================================
        //  Public Functions
        //======================================================
        static public void Make(string targetPath, BuildAssetBundleOptions bundleOptions, AssetPlatform platform, string bundleExtension, string keepFolders, string ignoreFolders)
        {
            // Deleting the whole folder first keeps bundles from earlier builds out of the
            // catalogue.
            if (Directory.Exists(targetPath))
            {
                Directory.Delete(targetPath, true);
            }
            Directory.CreateDirectory(targetPath);

            List<string> fileList = new List<string>();
            _CollectFiles(Application.dataPath + "/Resources/", fileList);

            // Splitting on ';' turns an empty setting into one empty entry, which _StartsWith
            // skips.
            string[] keepList = keepFolders.Split(";"[0]);
            string[] ignoreList = ignoreFolders.Split(";"[0]);

            List<AssetBundleBuild> bundleList = new List<AssetBundleBuild>();
            List<string> containAssetList = new List<string>();

            // Bundles assigned names in the editor are built as-is. Their asset paths are
            // remembered so the per-file pass below does not put those assets into a second
            // bundle.
            var names = AssetDatabase.GetAllAssetBundleNames();
            foreach (var name in names)
            {
                var paths = AssetDatabase.GetAssetPathsFromAssetBundle(name);

                AssetBundleBuild bundle = new AssetBundleBuild();
                bundle.assetBundleName = name;
                bundle.assetNames = paths;
                bundleList.Add(bundle);

                containAssetList.AddRange(paths);
            }
            string[] containAssets = containAssetList.ToArray();

            for (int i = 0; i < fileList.Count; ++i)
            {
                string filePath = fileList[i];
                FileInfo fileInfo = new FileInfo(filePath);
                if (_Contains(IGNORE_FILE_EXTENSIONS, fileInfo.Extension))
                {
                    continue;
                }
                
                // Gives the directory relative to Resources, e.g.
                // "C:/Proj/Assets/Resources/UI/Icons" becomes "UI/Icons".
                string relativeDirectoryFullName = fileInfo.DirectoryName.Replace("\\", "/").Replace(Application.dataPath + "/Resources/", "");
                // Matching is by prefix, so an entry "UI" also skips "UIOld/...", and ignore takes
                // precedence over keep.
                if (_StartsWith(ignoreList, relativeDirectoryFullName))
                {
                    continue;
                }

                // Kept files keep their folder layout under the output folder and become Raw packs
                // in GenerateConfiguration.
                if (!string.IsNullOrEmpty(keepFolders) && _StartsWith(keepList, relativeDirectoryFullName))
                {
                    // Copy Files With Folders
                    string path = Path.Combine(targetPath, relativeDirectoryFullName + "/" + fileInfo.Name);
                    FileInfo info = new FileInfo(path);
                    if (!Directory.Exists(info.DirectoryName))
                    {
                        Directory.CreateDirectory(info.DirectoryName);
                    }
                    File.Copy(fileInfo.FullName, path, true);
                }
                else
                {
                    // Make AssetBundle
                    string relativeAssetPath = fileInfo.FullName.Replace("\\", "/").Replace(Application.dataPath + "/Resources/", "");
                    string assetPath = "Assets/Resources/" + relativeAssetPath;
                    // Assets already listed in a named bundle are skipped. The comparison is exact
                    // and case-sensitive.
                    if (_Contains(containAssets, assetPath))
                    {
                        continue;
                    }
                    
                    AssetBundleBuild bundle = new AssetBundleBuild();
                    // One bundle per file, named by its path plus the extension, e.g. "UI/a.png"
                    // becomes bundle "UI/a.png.ab".
                    bundle.assetBundleName = relativeAssetPath + bundleExtension;
                    bundle.assetNames = new string[] { assetPath };
                    bundleList.Add(bundle);
                }
            }

            // The AssetPlatform value is cast straight to BuildTarget. The build also writes a
            // manifest bundle named after the output folder and ".manifest" side files.
            BuildPipeline.BuildAssetBundles(targetPath, bundleList.ToArray(), bundleOptions, (BuildTarget)platform);

            AssetDatabase.Refresh();
        }

        static public void GenerateConfiguration(string version, string targetPath, AssetPlatform platform, string bundleExtension, bool binarize)
        {
            // Makes the path absolute with forward slashes and a trailing slash. The Replace below
            // can then cut it from full file paths and leave relative pack paths like
            // "UI/a.png.ab".
            targetPath = new DirectoryInfo(targetPath.Replace("\\", "/")).FullName.Replace("\\", "/") + "/";

            string configFilePath = Path.Combine(targetPath, "com.giant.service.assetmanager");

            // Removed up front because the file is later opened with FileMode.CreateNew, which
            // throws if it already exists. Removing it also keeps it out of the file scan.
            if (File.Exists(configFilePath))
            {
                File.Delete(configFilePath);
            }
            
            string manifestPath = Path.Combine(targetPath, platform.ToString());
            FileInfo manifest = new FileInfo(manifestPath);
            // Without the manifest bundle, nothing is written. This happens when the folder's last
            // name is not the platform name.
            if (!File.Exists(manifest.FullName))
            {
                return;
            }
            
            AssetBundle manifestBundle = AssetBundle.LoadFromFile(manifest.FullName);
            AssetBundleManifest assetBundleManifest = manifestBundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest");

            List<string> fileList = new List<string>();
            _CollectFiles(targetPath, fileList);

            Dictionary<string, AssetPackInfo> packInfoDic = new Dictionary<string, AssetPackInfo>();
            Dictionary<string, AssetInfo> assetDic = new Dictionary<string, AssetInfo>();

            for (int i = 0; i < fileList.Count; ++i)
            {
                FileInfo fileInfo = new FileInfo(fileList[i]);
                // Skips the manifest bundle itself; it is deleted at the end.
                if (fileInfo.Name == platform.ToString())
                {
                    continue;
                }
                
                // ".manifest" and similar side files are removed from the output, not listed.
                if (_Contains(IGNORE_FILE_EXTENSIONS, fileInfo.Extension))
                {
                    File.Delete(fileInfo.FullName);
                    continue;
                }

                string packPath = fileInfo.FullName.Replace("\\", "/").Replace(targetPath, "");

                if (fileInfo.Extension == bundleExtension)
                {
                    // Bundle names are relative pack paths, so the pack path doubles as the
                    // manifest lookup key. An empty dependency list is stored as null.
                    string[] dependencies = assetBundleManifest.GetAllDependencies(packPath);
                    packInfoDic.Add(packPath, new AssetPackInfo()
                    {
                        Type = AssetPackType.AB,
                        Dependencies = dependencies.Length > 0 ? dependencies : null,
                        CheckCode = _ComputeMD5CodeForFile(fileInfo.FullName),
                        Size       = fileInfo.Length
                    });

                    AssetBundle bundle = AssetBundle.LoadFromFile(fileInfo.FullName);
                    string[] assetPaths = bundle.GetAllAssetNames();
                    for (int k = 0; k < assetPaths.Length; ++k)
                    {
                        AssetInfo assetInfo = new AssetInfo()
                            {
                                PackPath = packPath,
                            };
                            // Unity returns lowercased full paths, so "assets/resources/ui/a.png"
                            // is keyed as "ui/a.png". Dictionary.Add throws if two bundles hold
                            // the same asset.
                            assetDic.Add(assetPaths[k].Replace("assets/resources/", ""), assetInfo);
                    }
                    
                    var scenePaths = bundle.GetAllScenePaths();
                    for (int k = 0; k < scenePaths.Length; ++k)
                    {
                        AssetInfo assetInfo = new AssetInfo()
                        {
                            PackPath = packPath,
                        };
                        // Scenes are keyed only by file name without extension, so two scenes with
                        // the same name in different folders make Add throw.
                        string name = Path.GetFileNameWithoutExtension(scenePaths[k]);
                        assetDic.Add(name, assetInfo);
                    }
                    
                    // Each bundle is unloaded before the next one is opened, so only the manifest
                    // bundle stays loaded during the scan.
                    bundle.Unload(true);
                }
                else
                {
                    // Any non-bundle file left in the output, such as a copied keep-folder file,
                    // is a Raw pack with no dependencies.
                    packInfoDic.Add(packPath, new AssetPackInfo()
                        {
                            Type = AssetPackType.Raw,
                            Dependencies = null,
                            CheckCode = _ComputeMD5CodeForFile(fileInfo.FullName),
                            Size = fileInfo.Length
                        });
                }
            }

            AssetManagerInfo info = new AssetManagerInfo()
                {
                    Version = version,
                    Date = DateTime.UtcNow,
                    Packs = packInfoDic,
                    Assets = assetDic,
                };

            using (FileStream stream = new FileStream(configFilePath, FileMode.CreateNew))
            {
                // The binarize flag is passed through to choose the serialized form.
                AssetManagerInfo.Serialize(stream, info, binarize);
                stream.Close();
            }

            // Unload comes before the delete so the manifest file can be removed from the shipped
            // output.
            manifestBundle.Unload(true);
            File.Delete(manifestPath);
        }

        static public void OnCommand()
        {
            // Expects "key:value" arguments. platform, bundleOptions, targetPath, bundleExtension
            // and version are required; a missing one throws on lookup or parse.
            var args = _GetCommandArgs();

            // platform and bundleOptions are given as enum numbers, e.g. "platform:13" for
            // Android.
            var platform = (AssetPlatform)int.Parse(args["platform"]);
            string keepFolders = args.ContainsKey("keepFolders") ? args["keepFolders"] : "";
            string ignoreFolders = args.ContainsKey("ignoreFolders") ? args["ignoreFolders"] : "";
            // binarize defaults to true, as in the editor window; keep and ignore folders default
            // to empty.
            bool binarize = args.ContainsKey("binarize") ? bool.Parse(args["binarize"]) : true;

            Make(args["targetPath"], (BuildAssetBundleOptions)int.Parse(args["bundleOptions"]), platform, args["bundleExtension"], keepFolders, ignoreFolders);
            GenerateConfiguration(args["version"], args["targetPath"], platform, args["bundleExtension"], binarize);
        }

        //======================================================
        //  Private Functions
        //======================================================
        static private Dictionary<string, string> _GetCommandArgs()
        {
            Dictionary<string, string> args = new Dictionary<string, string>();
            string[] sysArgs = Environment.GetCommandLineArgs();

            for (int i = 0; i < sysArgs.Length; ++i)
            {
                // Splits only at the first colon, so "targetPath:C:/out" gives key "targetPath"
                // and value "C:/out". Arguments without a colon are dropped, and a repeated key
                // keeps its last value.
                string[] argKeyPair = sysArgs[i].Split(new char[] { ':' }, 2);
                if (argKeyPair.Length == 2)
                {
                    args[argKeyPair[0]] = argKeyPair[1];
                }
            }

            return args;
        }
        
        /// <summary>
        /// Depth-first and recursive, adding each folder's files before descending into its
        /// subfolders.
        /// </summary>
        static private void _CollectFiles(string path, List<string> fileList)
        {
            fileList.AddRange(Directory.GetFiles(path));
            var dirs = Directory.GetDirectories(path);
            for (int i = 0; i < dirs.Length; ++i)
            {
                // The whole directory path is checked by substring, so any path containing ".git"
                // or ".svn" anywhere is skipped along with its subtree.
                if (_ContainsWith(IGNORE_VERSION_CONTROL_FOLDERS, dirs[i]))
                {
                    continue;
                }
                _CollectFiles(dirs[i], fileList);
            }
        }

        /// <summary>
        /// Exact, case-sensitive membership. Empty or null entries never match.
        /// </summary>
        static private bool _Contains(string[] array, string item)
        {
            for (int i = 0; i < array.Length; ++i)
            {
                if (!string.IsNullOrEmpty(array[i]) && array[i] == item)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when item begins with any non-empty entry. An empty list entry never matches
        /// anything.
        /// </summary>
        static private bool _StartsWith(string[] array, string item)
        {
            for (int i = 0; i < array.Length; ++i)
            {
                if (!string.IsNullOrEmpty(array[i]) && item.StartsWith(array[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when item contains any non-empty entry anywhere, not just as a whole folder name.
        /// </summary>
        static private bool _ContainsWith(string[] array, string item)
        {
            for (int i = 0; i < array.Length; ++i)
            {
                if (!string.IsNullOrEmpty(array[i]) && item.Contains(array[i]))
                {
                    return true;
                }
            }
            return false;
        }
        
        static private string _ComputeMD5CodeForFile(string filePath)
        {
            using (FileStream sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The 16 hash bytes become a 32-character lowercase hex string via "x2", which is
                // stored as the pack's CheckCode.
                byte[] result = new MD5CryptoServiceProvider().ComputeHash(sourceStream);
         
                StringBuilder builder = new StringBuilder();
                for(int i = 0; i < result.Length; ++i)
                {
                    builder.Append(result[i].ToString("x2"));
                }
                
                return builder.ToString();
            }
        }

        //======================================================
        //  Private Fields
        //======================================================
        static private string[] IGNORE_FILE_EXTENSIONS = new string[] { ".manifest", ".meta", ".DS_Store" };
        /// <summary>
        /// Substrings matched against full directory paths by _CollectFiles.
        /// </summary>
        static private string[] IGNORE_VERSION_CONTROL_FOLDERS = new string[] { ".svn", ".git" };
    }
}
