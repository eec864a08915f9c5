/*
 * Draws players with team-recolored sprites, per-player gauges, full-up effects and recolored
 * snowballs, and builds skill text from character definitions. CharacterVisual.Load validates the
 * map's legacy manifest against the shipped assets and fills the sprite, effect and palette tables
 * that the draw methods read. Recolored textures are created lazily and cached, and Dispose
 * releases every cached texture and sprite. CharacterGauge owns its three gauge textures and
 * records in Drawn what it last drew for each player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Fia;

public sealed class CharacterGauge : IDisposable
{
    private readonly Texture2D _frame = Load("gauge-frame");
    private readonly Texture2D _life = Load("gauge-life");
    private readonly Texture2D _snow = Load("gauge-snow");
    /// <summary>
    /// Last gauge drawn per player id, overwritten on each Draw, holding the clamped counts
    /// actually shown.
    /// </summary>
    public readonly Dictionary<string, (Vector2 position, int snow, int hp)> Drawn = [];

    private static Texture2D Load(string name)
    {
        using var image = LegacyImage.LoadPng("res://assets/legacy/ui/" + name + ".png");
        return ImageTexture.CreateFromImage(image);
    }

    public void Draw(Node2D canvas, PlayerView player, Vector2 position)
    {
        // The gauge is anchored 13 px left of and 15 px below the given position. Example: hp 7 is
        // clamped to 5 life pips at x offsets 1, 7, 13, 19 and 25, and ammo is clamped to at most
        // 3 snow pips 10 px apart on a row 8 px lower.
        var pos = position + new Vector2(-13, 15);
        canvas.DrawTexture(_frame, pos);
        var hp = Math.Clamp(player.hp, 0, 5);
        var snow = Math.Clamp(player.ammo, 0, 3);
        for (var i = 0; i < hp; i++) canvas.DrawTexture(_life, pos + new Vector2(1 + i * 6, 1));
        for (var i = 0; i < snow; i++) canvas.DrawTexture(_snow, pos + new Vector2(1 + i * 10, 8));
        Drawn[player.id] = (pos, snow, hp);
    }

    public void Dispose()
    {
        _frame.Dispose();
        _life.Dispose();
        _snow.Dispose();
    }
}

public sealed class CharacterVisual : IDisposable
{
    private readonly Dictionary<int, LegacySprite> _sprites = [];
    private readonly Dictionary<string, LegacySprite> _effects = [];
    /// <summary>
    /// Snow recolor palettes keyed by palette number as text, each with 256 entries.
    /// </summary>
    private readonly Dictionary<string, int[]> _palettes = [];
    private readonly Dictionary<(int palette, int action, int frame), Texture2D> _snowTextures = [];
    /// <summary>
    /// Holds 8 palettes once loaded; any other length makes DrawCharacter draw unrecolored frames.
    /// </summary>
    private int[][] _teamPalettes = [];
    private readonly Dictionary<(int id, int team), Texture2D> _portraits = [];
    /// <summary>
    /// Recolored frames cached per character, team, action and frame; _teamOrder records insertion
    /// order so the oldest entry can be evicted.
    /// </summary>
    private readonly Dictionary<(int id, int team, int action, int frame), Texture2D> _teamTextures = [];
    private readonly Queue<(int id, int team, int action, int frame)> _teamOrder = [];

    public void Load(ArenaMap map)
    {
        // Clearing first lets a map reload replace every cached texture and sprite.
        Dispose();
        if ((map.legacy?.characters.Length ?? 0) > 0) _teamPalettes = TeamPalette.Load();
        foreach (var entry in map.legacy?.snowPalettes ?? new Dictionary<string, int[]>())
        {
            // Rejects a palette unless it has exactly 256 entries, each within 0..65535.
            if (entry.Value.Length != 256 || entry.Value.Any(v => v < 0 || v > ushort.MaxValue)) throw new InvalidOperationException("Invalid snow palette");
            _palettes[entry.Key] = entry.Value;
        }
        foreach (var character in map.legacy?.characters ?? [])
        {
            // An id outside 0..8 or a repeated id aborts the whole load.
            if (character.id is < 0 or > 8 || _sprites.ContainsKey(character.id)) throw new InvalidOperationException("Invalid character manifest");
            var sprite = LegacySprite.Load("res://assets/legacy/characters/" + character.id) ?? throw new InvalidOperationException("Missing character assets");
            // The sprite is stored before the hash comparison, so even when the comparison throws,
            // it is released by the next Dispose or Load.
            _sprites[character.id] = sprite;
            if (sprite.SourceHash != character.profile.sources["hani"]) throw new InvalidOperationException("Character assets differ from server");
        }
        foreach (var effect in map.legacy?.fullupEffects ?? [])
        {
            // Only the four effect names r, b, g and v are accepted.
            if (!new[] { "r", "b", "g", "v" }.Contains(effect.name)) throw new InvalidOperationException("Invalid full-up effect");
            var sprite = LegacySprite.Load("res://assets/legacy/fullup/" + effect.name) ?? throw new InvalidOperationException("Missing full-up assets");
            _effects[effect.name] = sprite;
            if (sprite.SourceHash != effect.sourceHash) throw new InvalidOperationException("Full-up assets differ from server");
        }
    }

    public LegacySprite Sprite(int id) => _sprites.GetValueOrDefault(id);
    public Texture2D Portrait(int id, int team = 0)
    {
        var sprite = Sprite(id);
        if (sprite == null) return null;
        // Teams outside 0..7 are clamped, so team 12 reuses team 7's palette.
        team = Math.Clamp(team, 0, 7);
        if (!_portraits.TryGetValue((id, team), out var texture))
        {
            // Portraits use the first frame of action 1, recolored once per character and team.
            texture = TeamPalette.Texture(sprite.Actions[1].Frames[0], _teamPalettes[team]);
            _portraits[(id, team)] = texture;
        }
        return texture;
    }
    public void DrawCharacter(Node2D canvas, LegacySprite sprite, int id, int team, int action, int frame, Vector2 pos, bool shocked = false, float opacity = 1)
    {
        // An out-of-range action draws nothing, while an out-of-range frame is clamped to the
        // nearest valid one.
        if (action < 0 || action >= sprite.Actions.Length) return;
        frame = Math.Clamp(frame, 0, sprite.Actions[action].Frames.Length - 1);
        team = Math.Clamp(team, 0, 7);
        var source = sprite.Actions[action].Frames[frame];
        if (_teamPalettes.Length != 8) { sprite.DrawFrame(canvas, action, frame, pos); return; }
        var key = (id, team, action, frame);
        if (!_teamTextures.TryGetValue(key, out var texture))
        {
            texture = TeamPalette.Texture(source, _teamPalettes[team]);
            _teamTextures[key] = texture;
            _teamOrder.Enqueue(key);
            // Caps the cache at 512 textures: the 513th insert disposes and drops the oldest
            // entry, first in, first out.
            if (_teamOrder.Count > 512) { var old = _teamOrder.Dequeue(); _teamTextures[old].Dispose(); _teamTextures.Remove(old); }
        }
        // Shocked characters are tinted by cutting green to 0.39, and opacity goes in the alpha
        // channel for both tints.
        canvas.DrawTexture(texture, pos + source.Offset, shocked ? new Color(1,.39f,1,opacity) : new Color(1,1,1,opacity));
    }
    public static string Description(CharacterDefinition c) =>
        c == null ? "" : c.name + "  |  Auto full-up: " + string.Join(" / ", SkillLines(c, null));

    /// <summary>
    /// Yields a line only for stats whose max is 5, in the order speed, range, move, snow. A player
    /// at level 5 gets the active text; otherwise, for example, moveLevel 3 gives "Shoes 3/5".
    /// </summary>
    public static IEnumerable<string> SkillLines(CharacterDefinition c, PlayerView p)
    {
        if (c == null) yield break;
        if (c.levels.speed.max == 5) yield return p?.snowSpeedLevel == 5
            ? "Fast snow ACTIVE"
            : "Blue glove " + (p?.snowSpeedLevel ?? c.levels.speed.initial) + "/5";
        if (c.levels.range.max == 5) yield return p?.rangeLevel == 5
            ? "Long range ACTIVE"
            : "Purple glove " + (p?.rangeLevel ?? c.levels.range.initial) + "/5";
        if (c.levels.move.max == 5) yield return p?.moveLevel == 5
            ? "Fast move ACTIVE"
            : "Shoes " + (p?.moveLevel ?? c.levels.move.initial) + "/5";
        if (c.levels.snow.max == 5) yield return p?.snowLevel == 5
            ? "Double damage ON"
            : "Green glove " + (p?.snowLevel ?? c.levels.snow.initial) + "/5";
    }

    public void DrawEffect(Node2D canvas, Vector2 pos, PlayerView p, Snapshot state)
    {
        // Nothing is drawn for a dead player, a negative fullupTick or an effect name that was not
        // loaded.
        if (p.hp <= 0 || p.fullupTick < 0 || !_effects.TryGetValue(p.fullupKind, out var e)) return;
        var action = e.Actions[0];
        // The frame index is elapsed ticks divided by ticks per frame, which is the action's
        // DurationMs converted to ticks, rounded up, and at least 1. Example: 100 ms at 30 ticks/s
        // gives 3 ticks per frame, so 7 ticks after the start shows frame 2; past the last frame
        // nothing is drawn.
        var index = (state.tick - p.fullupTick) / Math.Max(1, (int)Math.Ceiling(action.DurationMs * state.tickRate / 1000d));
        if (index >= 0 && index < action.Frames.Length) e.DrawFrame(canvas, 0, index, pos);
    }

    public void DrawSnow(Node2D canvas, LegacySprite sprite, SnowView b, Vector2 pos, float opacity = 1)
    {
        // The frame index is clamped, but the action index is used as given.
        var f = sprite.Actions[b.action].Frames[Math.Clamp(b.frame, 0, sprite.Actions[b.action].Frames.Length - 1)];
        Texture2D texture = f.Texture;
        // Without a palette for this snowball's number, the frame's own texture is drawn.
        if (_palettes.TryGetValue(b.palette.ToString(), out var palette))
        {
            var key = (b.palette, b.action, b.frame);
            if (!_snowTextures.TryGetValue(key, out texture))
            {
                texture = TeamPalette.Texture(f, palette);
                _snowTextures[key] = texture;
            }
        }
        canvas.DrawTexture(texture, pos + f.Offset, new Color(1,1,1,opacity));
    }

    public void Dispose()
    {
        // Also resets the team palettes, so DrawCharacter falls back to plain frames until the
        // next Load.
        foreach (var texture in _portraits.Values) texture.Dispose();
        _portraits.Clear();
        foreach (var texture in _teamTextures.Values) texture.Dispose();
        _teamTextures.Clear();
        _teamOrder.Clear();
        _teamPalettes = [];
        foreach (var sprite in _sprites.Values) sprite.Dispose();
        _sprites.Clear();
        foreach (var sprite in _effects.Values) sprite.Dispose();
        _effects.Clear();
        foreach (var texture in _snowTextures.Values) texture.Dispose();
        _snowTextures.Clear();
        _palettes.Clear();
    }
}
