/*
 * Target platforms, whose numbers Package.Make casts directly to BuildTarget.
 */
namespace VellaNo.Service.AssetManager
{
    public enum AssetPlatform
    {
        Windows = 5,// BuildTarget.StandaloneWindows,
        OSX = 2,// BuildTarget.StandaloneOSX,
        iOS = 9,// BuildTarget.iOS,
        Android = 13,// BuildTarget.Android,
    }
}
