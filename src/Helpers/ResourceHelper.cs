/*
 * Opens bundled files as streams, either as embedded resources of this assembly or as Avalonia
 * assets addressed by URI.
 */
using Avalonia.Platform;
using System;
using System.IO;
using System.Reflection;

namespace LanvaTor.Helpers
{
    public static class ResourceHelper
    {
        public static Stream GetResourceStream(string resourcePath)
        {
            var assembly = Assembly.GetExecutingAssembly();
            string assemblyName = assembly.GetName().Name!;
            string namespacePath = resourcePath.Replace("/", "."); // Convert paths to namespace format
            // Example: assembly "My App" with path "Assets/logo.png" gives
            // "My_App.Assets.logo.png"; a name with no match returns null.
            string resourceName = $"{assemblyName.Replace(" ", "_")}.{namespacePath}"; // Normalize assembly name

            return assembly.GetManifestResourceStream(resourceName);
        }


        public static Stream GetAssetStream(string uri)
        {
            return AssetLoader.Open(new Uri(uri));
        }

    }
}
