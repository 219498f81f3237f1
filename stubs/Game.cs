// Stand-in for the game's own classes that the plug-in calls: the proto tables, the planet factory
// with its entities, storage, power and animation pools, the player, the game loop, building
// parameters and the input state. Storage, the player's package, parameters and entity removal do
// their real work; the host (example/) fills the tables and the world, and sets what the rest of
// the simulation would compute, such as the served power.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ERecipeType { None, Smelt, Chemical, Assemble }
public enum EItemType { Unknown, Material, Production }
public enum EStorageType { Default }
public enum BuildingType { None, Storage }

public class Proto { public int ID; public string Name, name; }
public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    public T Select(int id) => Array.Find(dataArray, proto => proto != null && proto.ID == id);
}
public static class LDB
{
    public static ProtoSet<ModelProto> models = new ProtoSet<ModelProto>();
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
    public static ProtoSet<TechProto> techs = new ProtoSet<TechProto>();
}
public class ModelProto : Proto
{
    public string PrefabPath;
    public int HpMax, HpRecover, HpUpgrade, RendererType, ObjectType, RotSymmetry, Order;
    public PrefabDesc prefabDesc;
}
public class ItemProto : Proto
{
    public EItemType Type;
    public int GridIndex, StackSize, ModelIndex, BuildIndex;
    public Sprite iconSprite;
}
public class RecipeProto : Proto
{
    public static Dictionary<int, RecipeExecuteData> recipeExecuteData;
    public ERecipeType Type;
    public int TimeSpend;
    public int[] Items, ItemCounts, Results, ResultCounts;
    public bool productive;
    public Sprite iconSprite;
}
public class RecipeExecuteData
{
    public int[] requires, requireCounts, products, productCounts;
    public int timeSpend;
    public bool productive;
}
public class TechProto : Proto { public Vector2 Position; }
public class IconDesc { public Color32 faceColor, sideColor; }
/// <summary>What a model's prefab describes; each loaded model holds its own.</summary>
public class PrefabDesc
{
    public bool isAssembler, isStorage, isPowerConsumer, multiLevel;
    public int assemblerSpeed, storageCol, storageRow;
    public long workEnergyPerTick, idleEnergyPerTick;
    public float anim_prepare_length, anim_working_length;
    internal PrefabDesc Copy() => (PrefabDesc)MemberwiseClone();
}

public class StorageComponent
{
    public struct GRID { public int itemId, count, stackSize, inc; }
    /// <summary>Stack size by item ID, filled from the item table when the game loads.</summary>
    public static int[] itemStackCount;
    public int id, entityId, size, bans, searchStart, lastEmptyItem = -1, lastFullItem = -1;
    public EStorageType type;
    public GRID[] grids;
    public event Action onStorageChange;

    public StorageComponent(int size) { SetSize(size); }
    public void SetSize(int size) { Array.Resize(ref grids, size); this.size = size; }
    public void NotifyStorageChange() => onStorageChange?.Invoke();
    public int GetItemCount(int itemId)
    {
        int count = 0;
        for (int i = 0; i < size; i++) if (grids[i].itemId == itemId) count += grids[i].count;
        return count;
    }
    /// <summary>
    /// Tops up the item's stacks, then fills empty grids, each up to the stack size; with useBan
    /// the banned grids at the end stay empty. Points go with the units. Returns the count added.
    /// </summary>
    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan = false)
    {
        remainInc = inc;
        int stack = itemId > 0 && itemId < itemStackCount.Length ? itemStackCount[itemId] : 0, limit = useBan ? size - bans : size, added = 0;
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < limit && added < count; i++)
            {
                ref var grid = ref grids[i];
                if (pass == 0 ? grid.itemId != itemId : grid.itemId != 0) continue;
                int units = Math.Min(stack - grid.count, count - added), points = Share(remainInc, count - added, units);
                if (units <= 0) continue;
                grid.itemId = itemId; grid.stackSize = stack; grid.count += units; grid.inc += points;
                remainInc -= points; added += units;
            }
        return added;
    }
    /// <summary>Takes from the last grids first, with their share of points.</summary>
    public int TakeItem(int itemId, int count, out int inc)
    {
        inc = 0;
        int taken = 0;
        for (int i = size - 1; i >= 0 && taken < count; i--)
        {
            ref var grid = ref grids[i];
            if (grid.itemId != itemId || grid.count <= 0) continue;
            int units = Math.Min(grid.count, count - taken), points = Share(grid.inc, grid.count, units);
            grid.count -= units; grid.inc -= points; inc += points; taken += units;
            if (grid.count == 0) grid = default;
        }
        return taken;
    }
    /// <summary>The points that go with units of count: an even share, the remainder with the last units.</summary>
    static int Share(int points, int count, int units) => count <= 0 || units <= 0 ? 0 : points / count * units + Math.Max(0, points % count - (count - units));
}

public struct EntityData { public int id, protoId, storageId, powerConId; }
public struct AnimData
{
    public float prepare_length, working_length, time, power;
    public uint state;
    public void Step(uint state, float speed) { this.state = state; if (state != 0) time += speed; }
}
public struct PowerConsumerComponent { public int networkId; public long requiredEnergy, idleEnergyPerTick, workEnergyPerTick; }
public class PowerSystem
{
    public PowerConsumerComponent[] consumerPool;
    /// <summary>The fraction of demand each network serves, by network ID.</summary>
    public float[] networkServes;
}
public class FactoryStorage { public StorageComponent[] storagePool; }
public class PlanetFactory
{
    public int planetId;
    public GameData gameData;
    public EntityData[] entityPool;
    public AnimData[] entityAnimPool;
    public FactoryStorage factoryStorage;
    public PowerSystem powerSystem;

    /// <summary>Removes the entity with its storage and power consumer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntityWithComponents(int id)
    {
        ref var entity = ref entityPool[id];
        if (entity.storageId > 0) factoryStorage.storagePool[entity.storageId] = null;
        if (entity.powerConId > 0) powerSystem.consumerPool[entity.powerConId] = default;
        entity = default;
    }
}
public class PlanetData { public int id; public PlanetFactory factory; }
public class GalaxyData
{
    public PlanetData[] planets;
    public PlanetData PlanetById(int id) => Array.Find(planets, planet => planet.id == id);
}
public class GameHistoryData
{
    public HashSet<int> recipeUnlocked = new HashSet<int>();
    public bool RecipeUnlocked(int recipeId) => recipeUnlocked.Contains(recipeId);
}
public class GameData { public GalaxyData galaxy; public GameHistoryData history; }
public class GameMain
{
    public bool isMenuDemo;
    public static Player mainPlayer;
    public static GameData data;
    public static GameHistoryData history => data?.history;
}
public class GameLogic
{
    public GameMain main;
    public GameData data;
    /// <summary>The end of a factory frame, after every factory has updated.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFactoryFrameEnd() { }
}
public class Player
{
    public StorageComponent package;
    /// <summary>Returns the count put into the package; the game throws the rest out as trash.</summary>
    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash, int objId = 0, bool useBan = false)
        => package.AddItem(itemId, count, inc, out _, useBan);
}
public static class Cargo
{
    /// <summary>The speed-up by average proliferation points per unit: 0.25 runs a batch 25 % faster.</summary>
    public static double[] accTableMilli;
}
public static class VFInput
{
    public static bool inputing, onGUI, onGUIOperate, inScrollView;
    /// <summary>The game's own pass: no text is being typed and no interface is under the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateGameStates() { inputing = onGUI = onGUIOperate = inScrollView = false; }
}

/// <summary>A building's copied settings; a storage keeps 110 parameters, its banned grid count first.</summary>
public struct BuildingParameters
{
    const int StorageParameters = 110;
    public BuildingType type;
    public int itemId;
    public int[] parameters;

    static StorageComponent Storage(PlanetFactory factory, int entityId)
    {
        if (factory == null || entityId <= 0 || entityId >= factory.entityPool.Length || factory.entityPool[entityId].id != entityId) return null;
        int storageId = factory.entityPool[entityId].storageId;
        return storageId > 0 ? factory.factoryStorage.storagePool[storageId] : null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CopyFromFactoryObject(int objectId, PlanetFactory factory)
    {
        var storage = Storage(factory, objectId);
        if (storage == null) return false;
        type = BuildingType.Storage; itemId = factory.entityPool[objectId].protoId;
        parameters = new int[StorageParameters];
        parameters[0] = storage.bans;
        return true;
    }
    /// <summary>Writes the building's own parameters into the array, made anew when it is too short.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToParamsArray(ref int[] _parameters, ref int _paramCount)
    {
        _paramCount = type == BuildingType.Storage ? StorageParameters : 0;
        if (_parameters == null || _parameters.Length < _paramCount) _parameters = new int[_paramCount];
        Array.Clear(_parameters, 0, _parameters.Length);
        if (parameters != null) Array.Copy(parameters, _parameters, Math.Min(parameters.Length, _parameters.Length));
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PasteToFactoryObject(int objectId, PlanetFactory factory)
    {
        var storage = Storage(factory, objectId);
        if (storage == null || type != BuildingType.Storage || parameters == null) return false;
        storage.bans = parameters[0];
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyPrebuildParametersToEntity(int entityId, int[] parameters, PlanetFactory factory)
    {
        var storage = Storage(factory, entityId);
        if (storage != null && parameters != null && parameters.Length > 0) storage.bans = parameters[0];
    }
}
