namespace Ambermoon.Mod
{
    /// <summary>
    /// The base class of the one public class in a mod's assembly.
    /// </summary>
    public abstract class ModBase
    {
        public ModApi Api { get; internal set; }

        public virtual void OnInitialize() { }
    }
}
