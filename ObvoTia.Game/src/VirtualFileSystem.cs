using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Mock file system to make file pathing easier when requesting files from 
/// the underlying physical file system.
/// </summary>
public static class VirtualFileSystem
{
    // A dictionary of virtual to physical virtualPaths as they are mounted.
    private static Dictionary<string, string> virtualPaths = new Dictionary<string, string>();

    /// <summary>
    /// Mounts an entire folder directly to the game root. Useful for when loading sandboxes.
    /// </summary>
    /// <param name="physicalDirectory"></param>
    public static void MountRoot(DirectoryInfo physicalDirectory)
    {
        // A missing directory is silently ignored and mounts nothing.
        if (physicalDirectory.Exists)
        {
            foreach (var fsi in physicalDirectory.EnumerateFileSystemInfos())
            {
                if (fsi is FileInfo)
                {
                    Mount(fsi as FileInfo);
                }
                if (fsi is DirectoryInfo)
                {
                    Mount(fsi as DirectoryInfo);
                }
            }
        }
    }

    /// <summary>
    /// Mounts all items in the specified directory (not including the specified directory).
    /// </summary>
    /// <param name="physicalDirectory"></param>
    /// <param name="subfolder"></param>
    private static void Mount(DirectoryInfo physicalDirectory, string subfolder = "")
    {
        if (physicalDirectory.Exists)
        {
            foreach (var fsi in physicalDirectory.EnumerateFileSystemInfos())
            {
                if (fsi is FileInfo)
                {
                    // Each nesting level appends the directory's own name, so a/b/c.txt under the
                    // root becomes A\B\C.TXT.
                    Mount(fsi as FileInfo, Path.Combine(subfolder, physicalDirectory.Name));
                }
                if (fsi is DirectoryInfo)
                {
                    Mount(fsi as DirectoryInfo, Path.Combine(subfolder, physicalDirectory.Name));
                }
            }
        }
    }

    /// <summary>
    /// Mounts a single file.
    /// </summary>
    /// <param name="physicalFile"></param>
    /// <param name="subFolder"></param>
    private static void Mount(FileInfo physicalFile, string subFolder = "")
    {
        // Keys are upper-cased with platform separators, so lookups are case-insensitive. A later
        // mount of the same path replaces the earlier one.
        string virtualPath = Path.Combine(subFolder, physicalFile.Name).Replace('/', Path.DirectorySeparatorChar).ToUpper();
        virtualPaths [virtualPath] = physicalFile.FullName;

        LowDebug.Log("Mounted " + virtualPath + " => " + physicalFile.FullName);
    }

    #region IO Morforms

    public static string ReadAllText(string virtualPath) => File.ReadAllText(Resolve(virtualPath));

    public static byte[] ReadAllBytes(string virtualPath) => File.ReadAllBytes(Resolve(virtualPath));

    public static string[] ReadAllLines(string virtualPath) => File.ReadAllLines(Resolve(virtualPath));

    public static void WriteAllText(string virtualPath, string contents) => File.WriteAllText(Resolve(virtualPath), contents);

    #endregion

    /// <summary>
    /// Resolves the specified virtual path to an absolute path.
    /// </summary>
    /// <param name="virtualPath"></param>
    /// <returns></returns>
    public static string Resolve(string virtualPath)
    {
        try
        {
            // Only the upper-casing is repeated here, so callers must already use the platform
            // separator.
            return virtualPaths [virtualPath.ToUpper()];
        }
        catch (KeyNotFoundException)
        {
            LowDebug.LogError($"VirtualFileSystem failure: Missing file at virtual path {virtualPath}");
            throw new FileNotFoundException($"VFS://{virtualPath}");
        }
    }

    /// <summary>
    /// Gets all files in the specified virtual directory.
    /// </summary>
    /// <param name="virtualDirectoryPath"></param>
    /// <returns></returns>
    public static IEnumerable<string> GetFiles(string virtualDirectoryPath)
    {
        // Plain prefix match on the key, without upper-casing, so callers must pass an upper-case
        // prefix; files in nested folders are returned as well.
        return virtualPaths.Where(kv => kv.Key.StartsWith(virtualDirectoryPath)).Select(o => o.Key);
    }

    /// <summary>
    /// Gets all directories in the specified virtual directory.
    /// </summary>
    /// <param name="virtualDirectoryPath"></param>
    /// <returns></returns>
    public static string [] GetDirectories(string virtualDirectoryPath)
    {
        // A key needs a separator after the given path to count, so only files nested in a
        // folder below the given path produce directories.
        int depth = virtualDirectoryPath.Split(Path.DirectorySeparatorChar).Length;
        return virtualPaths.Where(kv => kv.Key.StartsWith(virtualDirectoryPath + Path.DirectorySeparatorChar) && kv.Key.Where(o => o == Path.DirectorySeparatorChar).Count() > depth)
            .Select(o =>
            {
                var split = o.Key.Split(Path.DirectorySeparatorChar);
                if (split.Length < 1)
                    throw new Exception(o.Value);

                // Takes the name of the folder right below the given path, so deeper files report
                // that intermediate folder.
                return Path.Combine(virtualDirectoryPath, split [depth]);
            }
        ).Distinct().ToArray();
    }

    /// <summary>
    /// Checks if the file at the virtual path exists on disk.
    /// </summary>
    /// <param name="virtualPath"></param>
    /// <returns></returns>
    public static bool Exists(string virtualPath)
    {
        try
        {
            // An unmounted path and a mounted file later deleted from disk both return false.
            return virtualPaths.TryGetValue(virtualPath.ToUpper(), out string physicalPath) && File.Exists(physicalPath);
        }
        catch
        {
            return false;
        }
    }
}
