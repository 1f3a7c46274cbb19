/*
 * Builds paths inside one folder under the user's roaming application data; the path members never
 * create anything, so EnsureDirectory must run before the first write.
 */
using System;
using System.IO;

namespace nfo_viewer;

/// <summary>
/// Every piece of state the app keeps lives under one per-user roaming folder.
/// </summary>
internal static class AppData
{
    public static string Directory =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrainView");

    public static string PathFor(string fileName) => System.IO.Path.Combine(Directory, fileName);

    public static void EnsureDirectory() => System.IO.Directory.CreateDirectory(Directory);
}
