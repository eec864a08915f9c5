/*
 * Loads and holds the special weapon sprites for an arena map, keyed by item kind, plus a separate
 * ice sprite drawn over frozen players and training targets. Load disposes anything held before,
 * then checks each manifest entry's kind, file name, source hash and action count, and throws on
 * any mismatch. The draw methods do nothing until the ice sprite has loaded.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Fia;

public sealed class WeaponVisual:IDisposable
{
	readonly Dictionary<int,LegacySprite> _sprites=[];
	LegacySprite _ice;

	public void DrawIce(Node2D canvas,PlayerView p,Vector2 at)
	{if(p.frozen)_ice?.DrawFrame(canvas,p.iceAction,p.iceFrame,at+new Vector2(0,-10));}
	public void DrawTrainingIce(Node2D canvas,TrainingTarget t,Vector2 at)
	{if(t.frozen)_ice?.DrawFrame(canvas,t.iceAction,t.iceFrame,at);}
	public LegacySprite Sprite(int kind)=>_sprites.GetValueOrDefault(kind);

	public void Load(ArenaMap map)
	{
		Dispose();
		if(map.legacy?.gameplay==null)return;
		// With the kind and duplicate checks below, five entries means kinds 8, 9, 10, 11 and 14,
		// each exactly once.
		if(map.legacy.weapons.Length!=5)throw new InvalidOperationException("Missing special weapon manifest");
		foreach(var w in map.legacy.weapons){
			// Kind 11 falls through to "freeze.ksp"; a repeated kind is rejected.
			if(w.kind is(<8 or>11)and not 14||
			w.spriteName!=(w.kind switch{8=>"shockwave.ksp",9=>"snowbomb.ksp",10=>"lockdown.ksp",14=>"snowtrap.ksp",_=>"freeze.ksp"})||
			_sprites.ContainsKey(w.kind))throw new InvalidOperationException("Invalid special weapon manifest");
			var sprite=LegacySprite.Load("res://assets/legacy/weapons/"+w.spriteName)??throw new InvalidOperationException("Regenerate weapon assets");
			// Added before validation, so a sprite that fails the check below is still freed by
			// the next Dispose.
			_sprites.Add(w.kind,sprite);
			// Expected action counts: 14 has 5, 9 has 3, 10 has 4, and 8 and 11 have 2.
			if(sprite.SourceHash!=w.sourceHash||sprite.Actions.Length!=(w.kind==14?5:w.kind==9?3:w.kind==10?4:2))throw new InvalidOperationException("Weapon assets differ from server");
			if(w.kind==11){
				if(w.effect?.spriteName!="ice.ksp")throw new InvalidOperationException("Missing ice effect");
				_ice=LegacySprite.Load("res://assets/legacy/weapons/ice.ksp");
				if(_ice?.SourceHash!=w.effect.sourceHash)throw new InvalidOperationException("Ice assets differ from server");
			}
		}
	}

	public void Dispose(){_ice?.Dispose();_ice=null;foreach(var s in _sprites.Values)s.Dispose();_sprites.Clear();}
}

/// <summary>Item kinds of the special weapons, as ItemVisual.Name names them.</summary>
public enum WeaponKind { Bound = 7, EMP = 8, SnowBomb = 9, Lockdown = 10, Trap = 14 }
