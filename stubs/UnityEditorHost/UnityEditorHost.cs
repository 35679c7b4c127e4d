// Plays the Unity editor for this tool, since Unity cannot run here, and no more: with -projectPath it works in that
// project folder; with -executeMethod <Type>.<Method> it runs that static method of the project's code, as Unity's
// batch mode does; otherwise it opens the menu item VellaNo/AssetManager and shows its window once, at the console.
using System;
using System.IO;
using System.Reflection;

namespace UnityEditor
{
    static public class UnityEditorHost
    {
        static public void Main(string[] args)
        {
            int projectPath = Array.IndexOf(args, "-projectPath");
            if (projectPath >= 0)
            {
                Directory.SetCurrentDirectory(args[projectPath + 1]);
            }

            Assembly project = Assembly.Load("AssetManager");
            int executeMethod = Array.IndexOf(args, "-executeMethod");
            if (executeMethod >= 0)
            {
                string name = args[executeMethod + 1];
                int dot = name.LastIndexOf('.');
                project.GetType(name.Substring(0, dot)).GetMethod(name.Substring(dot + 1)).Invoke(null, null);
                return;
            }

            foreach (Type type in project.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    MenuItemAttribute item = method.GetCustomAttribute<MenuItemAttribute>();
                    if (item != null && item.menuItem == "VellaNo/AssetManager")
                    {
                        method.Invoke(null, null);
                    }
                }
            }
            EditorWindow window = EditorWindow.focusedWindow;
            window.GetType().GetMethod("OnGUI").Invoke(window, null);
        }
    }
}
