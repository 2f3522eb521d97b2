using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Ambermoon.Mod.Packaging
{
    /// <summary>
    /// The files of one mod. Paths are relative to the mod's root and use '/' separators.
    /// </summary>
    public interface IModSource : IDisposable
    {
        string Location { get; }
        bool Exists(string path);
        byte[] ReadAllBytes(string path);
        /// <summary>All files beneath the directory, in ordinal order.</summary>
        IEnumerable<string> ListFiles(string directory);
    }

    /// <summary>
    /// Access to a mod's files, which can live in a plain folder during development or
    /// be packed into a .mod archive when shared.
    /// </summary>
    public static class ModSourceExtensions
    {
        /// <summary>
        /// A UTF-8 byte order mark survives GetString as U+FEFF. It is trimmed so the JSON text
        /// starts at its first real character.
        /// </summary>
        public static string ReadAllText(this IModSource source, string path) =>
            Encoding.UTF8.GetString(source.ReadAllBytes(path)).TrimStart('\uFEFF');

        /// <summary>
        /// This keeps folder and archive lookups in agreement: "\assets\maps\1.json" becomes
        /// "assets/maps/1.json".
        /// </summary>
        internal static string Normalize(string path) =>
            path.Replace('\\', '/').Trim('/');
    }

    /// <summary>A mod beneath a normal folder (used while developing a mod).</summary>
    public sealed class FolderModSource : IModSource
    {
        public string Location { get; }

        public FolderModSource(string directory)
        {
            // The location is made absolute so the check in ToFullPath compares two absolute
            // paths.
            Location = Path.GetFullPath(directory);
        }

        string ToFullPath(string path)
        {
            // GetFullPath resolves segments such as ".." before the check below.
            var fullPath = Path.GetFullPath(Path.Combine(Location, ModSourceExtensions.Normalize(path)));
            // A mod must not be able to escape its own folder, not even into a sibling folder
            // whose name starts with the mod folder's name ("a" and "a2").
            if (fullPath != Location && !fullPath.StartsWith(
                    Location.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new UnauthorizedAccessException($"Path '{path}' is outside of the mod.");
            return fullPath;
        }

        public bool Exists(string path) => File.Exists(ToFullPath(path));
        public byte[] ReadAllBytes(string path) => File.ReadAllBytes(ToFullPath(path));

        public IEnumerable<string> ListFiles(string directory)
        {
            var fullPath = ToFullPath(directory);
            // Paths come back relative to the mod root, with '/' separators and in ordinal order,
            // the same form PackedModSource returns. A missing directory gives an empty list.
            return Directory.Exists(fullPath)
                ? Directory.GetFiles(fullPath, "*", SearchOption.AllDirectories)
                    .Select(file => Path.GetRelativePath(Location, file).Replace('\\', '/'))
                    .OrderBy(file => file, StringComparer.Ordinal)
                : Array.Empty<string>();
        }

        public void Dispose() { }
    }

    /// <summary>A mod packed into a .mod archive (a zip with the extension .mod).</summary>
    public sealed class PackedModSource : IModSource
    {
        public const string Extension = ".mod";

        readonly ZipArchive archive;
        readonly Dictionary<string, ZipArchiveEntry> entries;

        public string Location { get; }

        public PackedModSource(string file) : this(File.OpenRead(file), file) { }
        public PackedModSource(Stream stream, string location)
        {
            Location = location;
            try
            {
                // The archive owns the stream, so disposing the source closes the file.
                archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
                // Entries ending in '/' are directory markers, not files. Two entries that normalize
                // to the same name make ToDictionary throw, so such an archive can't be opened.
                entries = archive.Entries
                    .Where(entry => !entry.FullName.EndsWith('/'))
                    .ToDictionary(entry => ModSourceExtensions.Normalize(entry.FullName),
                        StringComparer.Ordinal);
            }
            catch
            {
                // No source is left to dispose, so the file is closed here.
                stream.Dispose();
                throw;
            }
        }

        public bool Exists(string path) =>
            entries.ContainsKey(ModSourceExtensions.Normalize(path));

        public byte[] ReadAllBytes(string path)
        {
            if (!entries.TryGetValue(ModSourceExtensions.Normalize(path), out var entry))
                throw new FileNotFoundException($"File '{path}' was not found in mod '{Location}'.");

            using var stream = entry.Open();
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        public IEnumerable<string> ListFiles(string directory)
        {
            // The trailing '/' keeps "assets" from matching "assetsX/...". An empty or "/"
            // directory lists every file.
            var prefix = ModSourceExtensions.Normalize(directory);
            if (prefix.Length > 0)
                prefix += "/";
            return entries.Keys
                .Where(key => key.StartsWith(prefix, StringComparison.Ordinal))
                .OrderBy(key => key, StringComparer.Ordinal);
        }

        public void Dispose() => archive.Dispose();
    }

    /// <summary>An opened mod (folder or packed) with its manifest.</summary>
    public sealed class ModPackage : IDisposable
    {
        public ModManifest Manifest { get; }
        public IModSource Source { get; }
        public bool IsPacked => Source is PackedModSource;

        ModPackage(ModManifest manifest, IModSource source)
        {
            Manifest = manifest;
            Source = source;
        }

        public static ModPackage Open(string path)
        {
            // Anything that isn't a directory is opened as an archive. A missing or non-zip file
            // throws here, before the try, when there is no source yet to dispose.
            var source = Directory.Exists(path)
                ? (IModSource)new FolderModSource(path)
                : new PackedModSource(path);
            try
            {
                if (!source.Exists(ModManifest.FileName))
                    throw new InvalidDataException($"The mod '{path}' has no mod.json.");
                var manifest = ModManifest.Parse(source.ReadAllText(ModManifest.FileName));
                if (manifest.HasCode && !source.Exists(manifest.Assembly))
                    throw new InvalidDataException(
                        $"The mod assembly '{manifest.Assembly}' was not found in mod '{path}'.");
                return new ModPackage(manifest, source);
            }
            catch
            {
                // This releases the folder or archive before the error reaches the caller.
                source.Dispose();
                throw;
            }
        }

        /// <summary>Opens all mods of a directory (folders and .mod files). Broken mods are skipped.</summary>
        public static List<ModPackage> Discover(string modDirectory, Action<string, Exception> errorHandler = null)
        {
            // Mod ids are compared case-insensitively, so "MyMod" and "mymod" count as one mod.
            var mods = new Dictionary<string, ModPackage>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(modDirectory))
                return new List<ModPackage>();

            // Only subfolders holding a mod.json count. Other subfolders are ignored without an
            // error.
            var directories = Directory.GetDirectories(modDirectory)
                .Where(directory => File.Exists(Path.Combine(directory, ModManifest.FileName)));
            var archives = Directory.GetFiles(modDirectory, "*" + PackedModSource.Extension);

            // A folder and a packed mod with the same id can both be installed:
            // the folder wins.
            foreach (var path in directories.Concat(archives))
            {
                try
                {
                    var mod = Open(path);
                    if (mods.TryGetValue(mod.Manifest.Id, out var existing))
                    {
                        // Folders are enumerated before archives, so on a clash the mod kept first
                        // stays. The swap here covers a packed mod kept before a folder.
                        if (existing.IsPacked && !mod.IsPacked)
                        {
                            existing.Dispose();
                            mods[mod.Manifest.Id] = mod;
                        }
                        else
                            mod.Dispose();
                    }
                    else
                        mods.Add(mod.Manifest.Id, mod);
                }
                catch (Exception ex)
                {
                    // A broken mod only goes to the handler, and without one it is skipped
                    // silently. The remaining paths are still opened.
                    errorHandler?.Invoke(path, ex);
                }
            }

            // The result is sorted by display name, ignoring case, not by discovery order.
            return mods.Values.OrderBy(mod => mod.Manifest.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public void Dispose() => Source.Dispose();
    }
}
