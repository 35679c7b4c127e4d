/*
 * Tests the packaging tool end to end against a small Unity-style project made in a temporary
 * folder. Most tests build bundles, write the index file, read it back as JSON or BSON, and check
 * the pack names, types, MD5 check codes and sizes. The process's current directory is shared by
 * all tests and moved into the project, so parallel runs are disabled and Dispose moves it back.
 * Two tests drive the tool instead through the console-backed menu window and through a separate
 * host process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using UnityEditor;
using VellaNo.Service.AssetManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test makes a small Unity project in a temporary folder and runs in it, as Unity runs in its project folder.
public class PackageTests : IDisposable
{
    /// <summary>
    /// This is saved because every test changes the process-wide current directory.
    /// </summary>
    private string previous = Directory.GetCurrentDirectory();
    private string project = Directory.CreateTempSubdirectory().FullName;
    private string target;

    public PackageTests()
    {
        // The meta file's assetBundleName is blank, so the stub's meta reader skips it and the
        // icon is packed on its own as ui/icon.png.ab.
        _Write("Assets/Resources/ui/Icon.png", "icon");
        _Write("Assets/Resources/ui/Icon.png.meta", "guid: 1\n  assetBundleName: \n");
        _Write("Assets/Resources/data/config.txt", "config");
        // No expected pack or asset list includes this file, so the tool must leave it out.
        _Write("Assets/Resources/data/.DS_Store", "store");
        // Later relative paths, such as Assets/Resources/data/config.txt in the MD5 checks,
        // resolve only after this change.
        Directory.SetCurrentDirectory(project);
        target = Path.Combine(project, "Out/Windows");
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(previous);
        Directory.Delete(project, true);
    }

    [Fact]
    public void MakeBuildsABundlePerFileAndTheManifestBundle()
    {
        // With empty keep and ignore lists, every file gets its own bundle, named by its
        // lowercased path plus the extension. The manifest bundle takes the output folder's last
        // segment, so Out/Windows gives Windows.
        Package.Make(target, BuildAssetBundleOptions.UncompressedAssetBundle, AssetPlatform.Windows, ".ab", "", "");

        Assert.True(File.Exists(target + "/ui/icon.png.ab"));
        Assert.True(File.Exists(target + "/data/config.txt.ab"));
        Assert.True(File.Exists(target + "/Windows"));
    }

    [Fact]
    public void GenerateConfigurationListsEveryPackAndAsset()
    {
        // Keeping data turns config.txt into a Raw pack copied as is. Its check code is therefore
        // the MD5 of the source file, while the icon's check code comes from the built bundle.
        JObject config = _Build("data", "", false);

        Assert.Equal("1.0.0.7", (string)config["Version"]);
        Assert.Equal((int)AssetPackType.AB, (int)config["Packs"]["ui/icon.png.ab"]["Type"]);
        Assert.Equal(_MD5(target + "/ui/icon.png.ab"), (string)config["Packs"]["ui/icon.png.ab"]["CheckCode"]);
        Assert.Equal(new FileInfo(target + "/ui/icon.png.ab").Length, (long)config["Packs"]["ui/icon.png.ab"]["Size"]);
        Assert.Equal((int)AssetPackType.Raw, (int)config["Packs"]["data/config.txt"]["Type"]);
        Assert.Equal(_MD5("Assets/Resources/data/config.txt"), (string)config["Packs"]["data/config.txt"]["CheckCode"]);
        Assert.Equal("ui/icon.png.ab", (string)config["Assets"]["ui/icon.png"]["PackPath"]);
        // There are exactly two packs, so neither the manifest bundle nor .DS_Store counts as one.
        Assert.Equal(2, ((JObject)config["Packs"]).Count);
        // After the index is written, the manifest bundle file is expected to be gone from the
        // target.
        Assert.False(File.Exists(target + "/Windows"));
    }

    [Fact]
    public void KeepIgnoreAndNamedBundlesDecideThePacks()
    {
        // The ignore list ";skip" has an empty first entry, which must not drop everything. Both
        // shared/a.txt and Level.unity name the bundle shared.ab, so they end up as one pack.
        _Write("Assets/Resources/skip/old.txt", "old");
        _Write("Assets/Resources/shared/a.txt", "a");
        _Write("Assets/Resources/shared/a.txt.meta", "guid: 2\n  assetBundleName: shared.ab\n");
        _Write("Assets/Resources/scenes/Level.unity", "scene");
        _Write("Assets/Resources/scenes/Level.unity.meta", "  assetBundleName: shared.ab\n");

        JObject config = _Build("data", ";skip", false);

        Assert.Equal("config", File.ReadAllText(target + "/data/config.txt"));
        Assert.Equal(new[] { "data/config.txt", "shared.ab", "ui/icon.png.ab" }, _Names(config["Packs"]));
        // The scene is keyed by its bare name, Level, while other assets keep their folder path
        // and file extension.
        Assert.Equal(new[] { "Level", "shared/a.txt", "ui/icon.png" }, _Names(config["Assets"]));
        Assert.Equal("shared.ab", (string)config["Assets"]["Level"]["PackPath"]);
        Assert.Equal("shared.ab", (string)config["Assets"]["shared/a.txt"]["PackPath"]);
    }

    [Fact]
    public void BinarizeWritesBsonAndNoManifestWritesNothing()
    {
        // The second build reuses the same target folder, so only the format of the index should
        // differ.
        JObject text = _Build("", "", false);
        JObject bson = _Build("", "", true);

        Assert.Equal(_Names(text["Packs"]), _Names(bson["Packs"]));
        Assert.Equal(_MD5(target + "/ui/icon.png.ab"), (string)bson["Packs"]["ui/icon.png.ab"]["CheckCode"]);

        // The previous run has already consumed the manifest bundle, so this call is expected to
        // leave no index file in the target.
        Package.GenerateConfiguration("1.0.0.7", target, AssetPlatform.Windows, ".ab", true);
        Assert.False(File.Exists(target + "/com.giant.service.assetmanager"));
    }

    [Fact]
    public void TheMenusWindowGeneratesWhenItsButtonIsPressed()
    {
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        // Each line answers one prompt in order, and an empty line keeps the shown default. The
        // last line is empty, so the generate button is not pressed.
        Console.SetIn(new StringReader("OSX\n\n\n\n\n2.0.0.1\nfalse\n\n"));
        AssetManagerEditor.ShowServiceEditor();
        ((AssetManagerEditor)EditorWindow.focusedWindow).OnGUI();
        Assert.False(Directory.Exists("VellaNo.Output"));

        Console.SetIn(new StringReader("Android\n\n\n\n\n\n\ny\n"));
        AssetManagerEditor.ShowServiceEditor();
        ((AssetManagerEditor)EditorWindow.focusedWindow).OnGUI();

        // The default output folder lies under the project, which is the current directory here.
        JObject config = JObject.Parse(File.ReadAllText("VellaNo.Output/AssetManager/Android/com.giant.service.assetmanager"));
        Assert.Equal("2.0.0.1", (string)config["Version"]);
        Assert.Equal(new[] { "data/config.txt", "ui/icon.png" }, _Names(config["Assets"]));
        Assert.Contains("Generating Asset Bundles completed.", output.ToString());
    }

    [Fact]
    public void TheCommandLineRunsOnCommandInTheProject()
    {
        // Path.Combine returns the second path when it is rooted. On Windows the target is
        // therefore C:/Out/Windows itself, and elsewhere it is a folder inside the project.
        target = Path.Combine(project, "C:/Out/Windows");
        ProcessStartInfo start = new ProcessStartInfo("dotnet");
        // The host reads only -projectPath and -executeMethod. The other Unity flags and the
        // key:value pairs reach the child process untouched.
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "UnityEditorHost.dll"), "-batchmode", "-projectPath", project,
            "-logFile", "C:\\Temp\\Editor.log", "-importPackage", "C:\\Packages\\ui.unitypackage",
            "-executeMethod", "VellaNo.Service.AssetManager.Package.OnCommand", "platform:5", "targetPath:" + target, "bundleOptions:1",
            "bundleExtension:.ab", "version:1.0.0.1", "ignoreFolders:data", "binarize:false" })
        {
            start.ArgumentList.Add(arg);
        }
        // The exit code isn't checked, so a failed run shows up only as a missing index file
        // below.
        Process.Start(start).WaitForExit();

        JObject config = JObject.Parse(File.ReadAllText(target + "/com.giant.service.assetmanager"));
        // ignoreFolders:data removes config.txt, which leaves only the icon's bundle.
        Assert.Equal(new[] { "ui/icon.png.ab" }, _Names(config["Packs"]));
    }

    private JObject _Build(string keepFolders, string ignoreFolders, bool binarize)
    {
        Package.Make(target, BuildAssetBundleOptions.UncompressedAssetBundle, AssetPlatform.Windows, ".ab", keepFolders, ignoreFolders);
        Package.GenerateConfiguration("1.0.0.7", target, AssetPlatform.Windows, ".ab", binarize);

        string path = target + "/com.giant.service.assetmanager";
        // The index is read back in the form it was written, and either form loads into the same
        // JObject shape so that tests can compare them.
        if (!binarize)
        {
            return JObject.Parse(File.ReadAllText(path));
        }
        using (BsonDataReader reader = new BsonDataReader(File.OpenRead(path)))
        {
            return JObject.Load(reader);
        }
    }

    private void _Write(string path, string text)
    {
        // Paths are joined to the project folder rather than resolved from the current directory,
        // so this works in the constructor before the directory change.
        path = Path.Combine(project, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    static private string[] _Names(JToken items)
    {
        var names = new System.Collections.Generic.List<string>();
        foreach (JProperty item in ((JObject)items).Properties())
        {
            names.Add(item.Name);
        }
        // An ordinal sort makes the checks independent of property order, and upper case sorts
        // first, so Level comes before shared/a.txt.
        names.Sort(StringComparer.Ordinal);
        return names.ToArray();
    }

    static private string _MD5(string path)
    {
        // The lower-case hex must match how CheckCode is written in the index.
        return Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(path)));
    }
}
