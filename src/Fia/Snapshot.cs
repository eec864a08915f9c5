/*
 * Data classes for a game state snapshot: players with inventory slots, snowballs with trails,
 * snow impacts, and an arena map with walls and spawn points. The map is read with
 * System.Text.Json from a JSON "map" object, and the lower-case property names match its keys.
 * Several tick, kind and action fields start at -1 instead of 0.
 */
using System;

namespace Fia;

public sealed class InventorySlot
{
    /// <summary>
    /// A new slot has kind -1 and count 0.
    /// </summary>
    public int kind { get; set; } = -1;
    public int count { get; set; }
}

public sealed class PlayerView
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public bool ai { get; set; }
    public string aiDifficulty { get; set; } = "normal";
    public int characterId { get; set; }
    public int slot { get; set; }
    public int team { get; set; }
    public int moveLevel { get; set; }
    /// <summary>
    /// Range, snow speed, pick and snow levels start at 1, while moveLevel starts at 0.
    /// </summary>
    public int rangeLevel { get; set; } = 1;
    public int snowSpeedLevel { get; set; } = 1;
    public int pickLevel { get; set; } = 1;
    public int snowLevel { get; set; } = 1;
    public string[] ultimate { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Like the other tick fields initialised here, this starts at -1 rather than 0.
    /// </summary>
    public int fullupTick { get; set; } = -1;
    public string fullupKind { get; set; } = "";
    public float x { get; set; }
    public float y { get; set; }
    public int hp { get; set; }
    public int maxHp { get; set; }
    public float aimX { get; set; }
    public float aimY { get; set; }
    public bool frozen { get; set; }
    public bool slowed { get; set; }
    /// <summary>
    /// The only long field in the player view; the other counters are int.
    /// </summary>
    public long ack { get; set; }
    public int frame { get; set; }
    public int ammo { get; set; }
    public InventorySlot equipped { get; set; } = new();
    public InventorySlot[] inventory { get; set; } = Array.Empty<InventorySlot>();
    public int lastItem { get; set; } = -1;
    public int itemTick { get; set; } = -1;
    public int action { get; set; } = -1;
    public int iceAction { get; set; }
    public int iceFrame { get; set; }
    public int gems { get; set; }
    public int gemMoney { get; set; }
    public int gemTick { get; set; } = -1;
    public int combo { get; set; }
    public int comboTick { get; set; } = -1;
    public int comboTicks { get; set; }
    public int invisibleTicks { get; set; }
    public int shieldTicks { get; set; }
    public int shieldHitTick { get; set; } = -1;
    public int healTick { get; set; } = -1;
    public bool safe { get; set; }
    public int shockTick { get; set; } = -1;
}

public sealed class SnowImpact
{
    public string owner { get; set; } = "";
    public int kind { get; set; }
    public int id { get; set; }
    public int tick { get; set; }
    public int round { get; set; }
    public float x { get; set; }
    public float y { get; set; }
    public string reason { get; set; } = "";
    public int action { get; set; }
    public int palette { get; set; }
}

public sealed class SnowPoint
{
    public int tick { get; set; }
    public float x { get; set; }
    public float y { get; set; }
}

public sealed class SnowView
{
    public int kind { get; set; }
    public string owner { get; set; } = "";
    public int id { get; set; }
    public float x { get; set; }
    public float y { get; set; }
    public float vx { get; set; }
    public float vy { get; set; }
    /// <summary>
    /// Each trail point pairs a tick with a position.
    /// </summary>
    public SnowPoint[] trail { get; set; } = Array.Empty<SnowPoint>();
    public int bornTick { get; set; }
    public int power { get; set; } = 1;
    public int palette { get; set; }
    public int action { get; set; } = -1;
    public int frame { get; set; }
}

public sealed class Box
{
    public float x { get; set; }
    public float y { get; set; }
    public float w { get; set; }
    public float h { get; set; }
}

public sealed class ArenaMap
{
    public string id { get; set; } = "";
    /// <summary>
    /// When the JSON omits width or height, the 960 by 576 defaults remain.
    /// </summary>
    public float width { get; set; } = 960;
    public float height { get; set; } = 576;
    public Box[] walls { get; set; } = Array.Empty<Box>();
    /// <summary>
    /// Has no initializer, so it stays null when absent.
    /// </summary>
    public LegacyMapData legacy { get; set; }
    public string revision { get; set; } = "";
    public MapPoint[] spawns { get; set; } = Array.Empty<MapPoint>();
}

public sealed class MapPoint
{
    public float x { get; set; }
    public float y { get; set; }
}
