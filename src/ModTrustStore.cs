/*
 * Keeps a record of which code hash the player approved for each mod id and answers whether a
 * given id and hash still match it. The record is a JSON object mapping id to hex hash; it is read
 * from the file on first use and the whole map is written back after each Trust call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Ambermoon.Mod
{
    /// <summary>
    /// Which mods the player trusts to run code. The hash is of the actual code, so changing a
    /// mod invalidates the trust.
    /// </summary>
    public class ModTrustStore
    {
        readonly string file;
        Dictionary<string, string> trustedMods;

        public ModTrustStore(string file) => this.file = file;

        Dictionary<string, string> TrustedMods
        {
            get
            {
                // Loading happens once: a missing file, unreadable JSON or a JSON null all end as
                // an empty map, and the file is not read again after that.
                if (trustedMods == null)
                {
                    try
                    {
                        trustedMods = File.Exists(file)
                            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file))
                            : null;
                    }
                    catch { trustedMods = null; }
                    if (trustedMods == null)
                        trustedMods = new Dictionary<string, string>();
                }
                return trustedMods;
            }
        }

        public static string ComputeHash(byte[] assemblyData) =>
            Convert.ToHexString(SHA256.HashData(assemblyData));

        /// <summary>
        /// Both the id must be present and the stored hash must match ignoring case, so "AB12" and
        /// "ab12" count as the same hash.
        /// </summary>
        public bool IsTrusted(string modId, string assemblyHash) =>
            TrustedMods.TryGetValue(modId, out var hash) &&
            string.Equals(hash, assemblyHash, StringComparison.OrdinalIgnoreCase);

        public void Trust(string modId, string assemblyHash)
        {
            // The in-memory entry is set before writing, so the trust holds for this session even
            // when the write throws and is swallowed.
            TrustedMods[modId] = assemblyHash;
            try
            {
                var directory = Path.GetDirectoryName(file);
                // A bare file name has no directory part, so no directory is created then.
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(file, JsonConvert.SerializeObject(TrustedMods, Formatting.Indented));
            }
            catch { }
        }
    }
}
