// Stand-in for DSPModSave, the save system for mods: it calls these on a plug-in that implements
// them when the game saves, loads, or loads a save without the mod's data.
using System.IO;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }
}
