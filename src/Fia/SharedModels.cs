/*
 * Declares the plain data shapes exchanged by the game: map and asset data, item, weapon and
 * character definitions, per-tick snapshots, lobby and room listings, sound events and match
 * results. Each class carries only public get/set properties with lower-case names and no
 * behaviour. Non-nullable strings, arrays, dictionaries and nested objects start as empty or
 * freshly built values, so a populated instance that leaves a field unset still yields an empty
 * value instead of null. Only the members marked nullable, such as items, gameplay, result,
 * training, room or a weapon's effect, can be absent and must be null-checked by readers.
 */
using System;
using System.Collections.Generic;

namespace Fia;

public sealed class ItemConfig
{
    /// <summary>
    /// Both arrays start empty, so a config with no entries iterates cleanly.
    /// </summary>
    public ItemEffect[] effects { get; set; } = Array.Empty<ItemEffect>();
    public ItemDefinition[] definitions { get; set; } = Array.Empty<ItemDefinition>();
}

public sealed class ItemView
{
    public int variant { get; set; }
    public int id { get; set; }
    public int kind { get; set; }
    public float x { get; set; }
    public float y { get; set; }
    /// <summary>
    /// Tick on which the item appeared, in the same tick count the snapshot uses.
    /// </summary>
    public int spawnTick { get; set; }
}

public sealed class SoundAsset
{
    public string key { get; set; } = "";
    public string file { get; set; } = "";
    /// <summary>
    /// Kept as text beside the file name; nothing here verifies it.
    /// </summary>
    public string sha256 { get; set; } = "";
}

public sealed class SoundEvent
{
    public long id { get; set; }
    public string kind { get; set; } = "";
    public string playerId { get; set; } = "";
    public int tick { get; set; }
    public int round { get; set; }
    /// <summary>
    /// Flags an event as local; this type only stores the flag.
    /// </summary>
    public bool localOnly { get; set; }
}

public sealed class LevelRange
{
    /// <summary>
    /// Holds a starting value and a ceiling; nothing here enforces initial &lt;= max.
    /// </summary>
    public int initial { get; set; }
    public int max { get; set; }
}

public sealed class CharacterLevels
{
    public LevelRange move { get; set; } = new();
    public LevelRange range { get; set; } = new();
    public LevelRange speed { get; set; } = new();
    public LevelRange snow { get; set; } = new();
}

public sealed class CharacterDefinition
{
    public int id { get; set; }
    public string name { get; set; } = "";
    public string spriteName { get; set; } = "";
    /// <summary>
    /// Reuses the HaniTiming shape for a character's movement and action timing; a fresh default
    /// gives movePerTick 3.
    /// </summary>
    public HaniTiming profile { get; set; } = new();
    public CharacterLevels levels { get; set; } = new();
}

public sealed class WeaponDefinition
{
    public int kind { get; set; }
    public string spriteName { get; set; } = "";
    /// <summary>
    /// Nullable and of the same type, so an effect can nest further effects; readers must stop at
    /// null.
    /// </summary>
    public WeaponDefinition? effect { get; set; }
    public string sourceHash { get; set; } = "";
}

public sealed class LegacyMapData
{
    public int version { get; set; }
    public int columns { get; set; }
    public int rows { get; set; }
    public int cellWidth { get; set; }
    public int cellHeight { get; set; }
    public WeaponDefinition[] weapons { get; set; } = Array.Empty<WeaponDefinition>();
    public LegacyCommand[] baseCommands { get; set; } = Array.Empty<LegacyCommand>();
    public CharacterDefinition[] characters { get; set; } = Array.Empty<CharacterDefinition>();
    public TrainingNpcAssets? trainingNpc { get; set; }
    public ItemConfig? items { get; set; }
    public ItemEffect[] fullupEffects { get; set; } = Array.Empty<ItemEffect>();
    /// <summary>
    /// Keyed by string with an int array per entry; starts as an empty dictionary.
    /// </summary>
    public Dictionary<string, int[]> snowPalettes { get; set; } = new();
    public SoundAsset[] sounds { get; set; } = Array.Empty<SoundAsset>();
    /// <summary>
    /// Jagged arrays: each inner array is one rectangle's numbers, and the outer array starts
    /// empty.
    /// </summary>
    public int[][] objectRects { get; set; } = Array.Empty<int[]>();
    public int[] groundTiles { get; set; } = Array.Empty<int>();
    public int[][] groundRects { get; set; } = Array.Empty<int[]>();
    public int[] h1 { get; set; } = Array.Empty<int>();
    public int[] h2 { get; set; } = Array.Empty<int>();
    public int[] heights { get; set; } = Array.Empty<int>();
    public int[] movementRect { get; set; } = Array.Empty<int>();
    /// <summary>
    /// Buildings and commands default to empty arrays, while trainingNpc, items, gameplay and
    /// wallEffect stay null when absent.
    /// </summary>
    public LegacyBuilding[] buildings { get; set; } = Array.Empty<LegacyBuilding>();
    public LegacyCommand[] commands { get; set; } = Array.Empty<LegacyCommand>();
    public Dictionary<string, string> assets { get; set; } = new();
    public HaniTiming? gameplay { get; set; }
    public WallEffect? wallEffect { get; set; }
}

public sealed class TrainingNpcAssets
{
    public Dictionary<string, string> sources { get; set; } = new();
}

public sealed class BuildingView
{
    public int id { get; set; }
    public int tile { get; set; }
    public int hp { get; set; }
    /// <summary>
    /// Starts at -1 so a building that was never hit is told apart from one hit on tick 0.
    /// </summary>
    public int hitTick { get; set; } = -1;
}

public sealed class Snapshot
{
    /// <summary>
    /// A new snapshot starts in the "waiting" phase until a value is assigned.
    /// </summary>
    public string phase { get; set; } = "waiting";
    public int version { get; set; }
    public int tick { get; set; }
    public int round { get; set; }
    public int remainingTicks { get; set; }
    /// <summary>
    /// -1 stands for no winning team, since team numbers are otherwise non-negative ints.
    /// </summary>
    public int winnerTeam { get; set; } = -1;
    public string winner { get; set; } = "";
    public string reason { get; set; } = "";
    public PlayerView[] players { get; set; } = Array.Empty<PlayerView>();
    public SnowView[] snowballs { get; set; } = Array.Empty<SnowView>();
    public SnowImpact[] impacts { get; set; } = Array.Empty<SnowImpact>();
    public SoundEvent[] sounds { get; set; } = Array.Empty<SoundEvent>();
    public ItemView[] items { get; set; } = Array.Empty<ItemView>();
    public BuildingView[] buildings { get; set; } = Array.Empty<BuildingView>();
    /// <summary>
    /// Defaults of 30 ticks per rate and 3 max HP apply whenever the values are not set.
    /// </summary>
    public int tickRate { get; set; } = 30;
    public int maxHp { get; set; } = 3;
    public int[] groundTiles { get; set; } = Array.Empty<int>();
    public MatchResult? result { get; set; }
    public int resultRemainingTicks { get; set; }
    public TrainingState? training { get; set; }
    public RoomState? room { get; set; }
}

public sealed class Welcome
{
    public int version { get; set; }
    public MapSummary[] maps { get; set; } = Array.Empty<MapSummary>();
    public string playerId { get; set; } = "";
    public string roomId { get; set; } = "";
    /// <summary>
    /// Starts as a new ArenaMap, never null, even before map data arrives.
    /// </summary>
    public ArenaMap map { get; set; } = new();
}

public sealed class HaniTiming
{
    /// <summary>
    /// Movement step per tick, 3 by default; a tick with no override moves 3 units.
    /// </summary>
    public float movePerTick { get; set; } = 3f;
    public TimedAction[] actions { get; set; } = Array.Empty<TimedAction>();
    public TimedAction[] snowActions { get; set; } = Array.Empty<TimedAction>();
    public Dictionary<string, string> sources { get; set; } = new();
}

public sealed class TimedAction
{
    /// <summary>
    /// Delay in milliseconds, paired with an int array of collision numbers that starts empty.
    /// </summary>
    public int delayMs { get; set; }
    public int[] collision { get; set; } = Array.Empty<int>();
}

public sealed class WallEffect
{
    public int delayMs { get; set; }
    public int frames { get; set; }
    public string sourceHash { get; set; } = "";
}

public sealed class RoomState
{
    public string title { get; set; } = "";
    public string hostId { get; set; } = "";
    public int capacity { get; set; }
    public string mapKey { get; set; } = "";
    /// <summary>
    /// Player ids marked ready; the array starts empty, and randomMap stays null unless set.
    /// </summary>
    public string[] ready { get; set; } = Array.Empty<string>();
    public RandomMapState? randomMap { get; set; }
}

public sealed class RandomMapState
{
    /// <summary>
    /// The theme is nullable, unlike MapSummary.theme, which falls back to "Other".
    /// </summary>
    public string? theme { get; set; }
}

public sealed class RoomSummary
{
    public string id { get; set; } = "";
    public string title { get; set; } = "";
    public int clients { get; set; }
    public int capacity { get; set; }
    public string mapKey { get; set; } = "";
    public string mapName { get; set; } = "";
    public string phase { get; set; } = "";
}

public sealed class MapSummary
{
    public string key { get; set; } = "";
    public string name { get; set; } = "";
    /// <summary>
    /// Maps without a theme are grouped under "Other" by default.
    /// </summary>
    public string theme { get; set; } = "Other";
    public int capacity { get; set; }
}

public sealed class LobbyListing
{
    public int version { get; set; }
    public RoomSummary[] rooms { get; set; } = Array.Empty<RoomSummary>();
    public MapSummary[] maps { get; set; } = Array.Empty<MapSummary>();
}

public sealed class ResultRow
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public int gems { get; set; }
    public int gemMoney { get; set; }
    public int slot { get; set; }
    public int team { get; set; }
    public int characterId { get; set; }
    public bool ai { get; set; }
    public int rank { get; set; }
    public int damageDealt { get; set; }
    public int damageTaken { get; set; }
    public int kills { get; set; }
    public int score { get; set; }
    public string outcome { get; set; } = "";
    /// <summary>
    /// Marks a row whose player left; rank, score and the damage fields are plain ints with no
    /// range check here.
    /// </summary>
    public bool left { get; set; }
}

public sealed class MatchResult
{
    public int round { get; set; }
    /// <summary>
    /// Mirrors Snapshot.winnerTeam, using -1 for no winning team.
    /// </summary>
    public int winnerTeam { get; set; } = -1;
    public string reason { get; set; } = "";
    public int finishedTick { get; set; }
    public ResultRow[] rows { get; set; } = Array.Empty<ResultRow>();
}
