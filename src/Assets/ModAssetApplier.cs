using System;
using System.Collections.Generic;
using Ambermoon.Data;
using Ambermoon.Mod.Packaging;

namespace Ambermoon.Mod.Assets
{
    /// <summary>
    /// Applies the files under a mod's assets folder to the game data.
    /// </summary>
    public class ModAssetApplier
    {
        public List<string> Warnings { get; } = new();

        public ModAssetApplier(IModSource source, IGameData gameData) { }

        public void Apply() => throw new NotImplementedException();

        public static IReadOnlyDictionary<int, string> GetMusicFiles(IModSource source) => throw new NotImplementedException();
    }
}
