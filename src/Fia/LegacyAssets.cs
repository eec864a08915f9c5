/*
 * Plain data classes for legacy assets: buildings with their clear cells, sprite draw commands,
 * item definitions and item effects. Each class has only get/set properties and no behavior, and
 * its string and array properties start as empty values rather than null.
 */
using System;

namespace Fia;

public sealed class ClearCell
{
    public int index { get; set; }
    public string channel { get; set; } = "";
}

public sealed class LegacyBuilding
{
    public int id { get; set; }
    public int tile { get; set; }
    public int hp { get; set; }
    public float x { get; set; }
    public float y { get; set; }
    public float bottom { get; set; }
    public ClearCell[] clearCells { get; set; } = Array.Empty<ClearCell>();
}

public sealed class LegacyCommand
{
    public string spriteName { get; set; } = "";
    public string spriteHash { get; set; } = "";
    public int id { get; set; }
    /// <summary>
    /// Nullable, so a command can have no owner at all, which is kept apart from an owner of 0.
    /// </summary>
    public int? owner { get; set; }
    public float x { get; set; }
    public float y { get; set; }
    public string kind { get; set; } = "";
    /// <summary>
    /// An int array whose length is not fixed here; it starts empty.
    /// </summary>
    public int[] sourceRect { get; set; } = Array.Empty<int>();
}

public sealed class ItemDefinition
{
    public int kind { get; set; }
    public string spriteName { get; set; } = "";
    public string sourceHash { get; set; } = "";
}

public sealed class ItemEffect
{
    public string name { get; set; } = "";
    public string spriteName { get; set; } = "";
    public string sourceHash { get; set; } = "";
}
