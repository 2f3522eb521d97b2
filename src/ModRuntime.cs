using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Ambermoon.Data;
using Ambermoon.Mod.Assets;
using Ambermoon.Mod.Packaging;

namespace Ambermoon.Mod
{
    /// <summary>
    /// A loaded mod with its code and assets, ready to be attached to a game.
    /// </summary>
    public sealed class ModRuntime
    {
        public ModPackage Package { get; }
        public ModManifest Manifest => Package.Manifest;
        public ModApi Api { get; }
        public ModBase Mod { get; }

        /// <summary>
        /// Non fatal problems encountered while loading the mod assets.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; }

        /// <summary>
        /// The mod's audio files by music id, see <see cref="ModAssetApplier.GetMusicFiles"/>.
        /// </summary>
        public IReadOnlyDictionary<int, string> MusicFiles { get; }

        readonly ModHookDispatcher dispatcher;

        ModRuntime(ModPackage package, ModApi api, ModBase? mod, List<string> warnings)
        {
            Package = package;
            Api = api;
            Mod = mod!;
            Warnings = warnings;
            MusicFiles = ModAssetApplier.GetMusicFiles(package.Source);
            dispatcher = new ModHookDispatcher(mod, api);
        }

        /// <summary>
        /// The hash of the mod's assembly or null if the mod is pure data and therefore has no code to trust.
        /// </summary>
        public static string? GetAssemblyHash(ModPackage package) => package.Manifest.HasCode
            ? ModTrustStore.ComputeHash(package.Source.ReadAllBytes(package.Manifest.Assembly))
            : null;

        public static bool IsTrusted(ModPackage package, ModTrustStore trustStore)
        {
            // A mod without code always counts as trusted because there is nothing to run.
            var hash = GetAssemblyHash(package);
            // The lookup uses the mod id together with the hash of the current assembly bytes.
            return hash == null || trustStore.IsTrusted(package.Manifest.Id, hash);
        }

        public static void Trust(ModPackage package, ModTrustStore trustStore)
        {
            var hash = GetAssemblyHash(package);

            // Mods without code add no entry to the store.
            if (hash != null)
                trustStore.Trust(package.Manifest.Id, hash);
        }

        /// <param name="gameData">The base game's data; the mod's assets are applied to it.</param>
        /// <param name="baseVersion">The base game's version; used to check whether the mod supports it.</param>
        public static ModRuntime Load(ModPackage package, IGameData gameData, string baseVersion)
        {
            var manifest = package.Manifest;

            // This check runs before any asset is applied, so an unsupported mod leaves gameData
            // unchanged.
            if (!manifest.SupportsBaseGame(gameData.Advanced, baseVersion, out var error))
                throw new InvalidOperationException(error);

            var assetApplier = new ModAssetApplier(package.Source, gameData);
            // Assets are applied before the mod code is loaded, so OnInitialize already sees the
            // modified game data.
            assetApplier.Apply();

            var api = new ModApi(manifest, package.Source, gameData);
            ModBase? instance = null;

            if (manifest.HasCode)
            {
                // The mod's debug symbols are loaded as well (if present) so that an unhandled exception
                // in a mod shows the line of code where it happened.
                var assembly = LoadAssembly(package);
                // Abstract types are skipped, so a mod may declare its own abstract base classes.
                var modTypes = assembly.GetExportedTypes()
                    .Where(type => !type.IsAbstract && typeof(ModBase).IsAssignableFrom(type)).ToList();

                // Zero or several candidate classes are rejected instead of picking one.
                if (modTypes.Count != 1)
                    throw new InvalidDataException($"The mod assembly must contain exactly one public class deriving from {nameof(ModBase)} but {modTypes.Count} were found.");

                // Activator.CreateInstance needs a public parameterless constructor; exceptions
                // thrown by it propagate to the caller.
                instance = (ModBase)Activator.CreateInstance(modTypes[0])!;
                // Api is set before OnInitialize so the mod can use it during initialization.
                instance.Api = api;
                instance.OnInitialize();
            }

            return new ModRuntime(package, api, instance, assetApplier.Warnings);
        }

        static Assembly LoadAssembly(ModPackage package)
        {
            var source = package.Source;
            var path = package.Manifest.Assembly;
            // Dependencies are looked up with forward slashes in the same directory as the mod
            // assembly.
            var directory = Path.GetDirectoryName(path)?.Replace('\\', '/') ?? "";
            var loadContext = new ModLoadContext(source, directory, package.Manifest.Id);
            using var assemblyStream = new MemoryStream(source.ReadAllBytes(path));
            // Symbols are expected next to the assembly under the same name, e.g. mods/a/Foo.dll
            // gives mods/a/Foo.pdb.
            var symbolsPath = Path.ChangeExtension(path, ".pdb");
            // Without a .pdb the stream is null and the assembly loads without symbols.
            using var symbolsStream = source.Exists(symbolsPath) ? new MemoryStream(source.ReadAllBytes(symbolsPath)) : null;
            return loadContext.LoadFromStream(assemblyStream, symbolsStream);
        }

        /// <summary>
        /// Wraps the given savegame manager so that the mod takes part in saving and loading.
        /// <paramref name="saveDirectory"/> is where all savegames of this game are stored.
        /// </summary>
        public ISavegameManager WrapSavegameManager(ISavegameManager savegameManager, string saveDirectory) =>
            new ModSavegameManager(savegameManager, saveDirectory, dispatcher);

        /// <summary>
        /// Connects the mod with a game: the mod's API gets wired up and the game's hook surface gets the
        /// mod's hook dispatcher.
        /// </summary>
        public void AttachGame(GameCore game)
        {
            // The API is attached before the game gets the dispatcher, so hooks fired afterwards
            // find the API connected.
            Api.AttachGame(game);
            game.ModHooks = dispatcher;
        }

        /// <summary>
        /// Resolves the dependencies of a mod assembly: assemblies already loaded into the default context
        /// are shared, others are loaded from the mod's package.
        /// Unknown assemblies are resolved by the default context.
        /// </summary>
        sealed class ModLoadContext : AssemblyLoadContext
        {
            IModSource source;
            string directory;

            public ModLoadContext(IModSource source, string directory, string name) : base(name)
            {
                this.source = source;
                this.directory = directory;
            }

            protected override Assembly? Load(AssemblyName assemblyName)
            {
                // Matching is by simple name only, ignoring the version, so the mod shares the
                // game's copy of an assembly.
                var loadedAssembly = Default.Assemblies.FirstOrDefault(a => a.GetName().Name == assemblyName.Name);

                if (loadedAssembly != null)
                    return loadedAssembly;

                // Example: directory "mods/a" and name "Foo" give "mods/a/Foo.dll".
                var path = (directory.Length == 0 ? "" : directory + "/") + assemblyName.Name + ".dll";

                if (!source.Exists(path))
                    return null; // Fall back to the default context, e.g. for System.*

                using var stream = new MemoryStream(source.ReadAllBytes(path));
                // Dependencies of an assembly loaded here are resolved through this Load method as
                // well.
                return LoadFromStream(stream);
            }
        }
    }
}
