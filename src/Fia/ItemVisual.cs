/*
 * Loads the item and effect sprites that an arena map lists, checks each against the hash the
 * server sent, and draws them as world pickups, a HUD inventory panel, and per-player shield,
 * heal, gem and combo overlays. Load has to run before any Draw method; it begins by disposing
 * what is already loaded, so both dictionaries hold only the current map's sprites, which this
 * object owns. Animations advance on server ticks: an action's DurationMs is turned into ticks per
 * frame with a ceiling and a floor of one. A static helper decodes PNG files from raw bytes.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace Fia
{
/// <summary>Server-owned item icons, timed loot pickups and status effects.</summary>
public sealed class ItemVisual : IDisposable
{
	/// <summary>
	/// Keyed by item kind; a later definition with the same kind replaces the earlier sprite.
	/// </summary>
	readonly Dictionary<int,LegacySprite> _sprites=new();
	/// <summary>
	/// Keyed by effect name, which Load limits to heart, shield, combo, number and money.
	/// </summary>
	readonly Dictionary<string,LegacySprite> _effects=new();
	/// <summary>
	/// Unknown kinds show as "ITEM"; DrawInventory splits these names on spaces to wrap them one
	/// word per line.
	/// </summary>
	public static string Name(int kind)=>kind switch{0=>"MOVE SPEED",1=>"SNOW CAPACITY",2=>"SNOW RANGE",3=>"SNOW SIZE",4=>"SNOW SPEED",5=>"INVISIBILITY",6=>"REFRACT SNOW",7=>"BOUND",8=>"SHOCKWAVE",9=>"SNOW BOMB",10=>"LOCKDOWN",11=>"FREEZE",12=>"SHIELD",13=>"HEART",14=>"TRAP",15=>"GEM",_=>"ITEM"};
	public void Load(ArenaMap map)
	{
		Dispose();
		foreach(var item in map.legacy?.items?.definitions??Array.Empty<ItemDefinition>())
		{
			// Only letters, digits, underscores and the .ksp suffix are allowed, so the name
			// cannot add path separators to the items folder.
			if(!Regex.IsMatch(item.spriteName,"^[a-zA-Z0-9_]+\\.ksp$")) throw new InvalidOperationException("Invalid item sprite name");
			var sprite=LegacySprite.Load("res://assets/legacy/items/"+item.spriteName)??throw new InvalidOperationException("Missing item assets; regenerate assets:runtime");
			// The sprite is stored before the hash check, so after a mismatch it is still owned
			// here and the next Dispose frees it.
			_sprites[item.kind]=sprite;
			if(sprite.SourceHash!=item.sourceHash) throw new InvalidOperationException("Item assets differ from server");
		}
		foreach(var item in map.legacy?.items?.effects??Array.Empty<ItemEffect>())
		{
			if(!Regex.IsMatch(item.spriteName,"^[a-zA-Z0-9_]+\\.ksp$")||!new[]{"heart","shield","combo","number","money"}.Contains(item.name)) throw new InvalidOperationException("Invalid item effect");
			var sprite=LegacySprite.Load("res://assets/legacy/item-effects/"+item.spriteName)??throw new InvalidOperationException("Missing item effects; regenerate assets:runtime");
			_effects[item.name]=sprite;
			if(sprite.SourceHash!=item.sourceHash) throw new InvalidOperationException("Item effects differ from server");
		}
	}
	public void Draw(Node2D canvas,Vector2 origin,Snapshot state)
	{
		foreach(var item in state.items)
		{
			if(!_sprites.TryGetValue(item.kind,out var sprite)) continue;
			// Variant is clamped to an existing action. Period example: DurationMs 100 at 30
			// ticks/s gives ceil(3.0)=3 ticks per frame; 10 ms gives ceil(0.3)=1.
			int action=Math.Clamp(item.variant,0,sprite.Actions.Length-1);var a=sprite.Actions[action];int period=Math.Max(1,(int)Math.Ceiling(a.DurationMs*state.tickRate/1000.0));
			// Elapsed ticks over period, wrapped by frame count, loops the animation; Max(0) shows
			// frame 0 when the snapshot tick is before spawnTick.
			var pos=origin+new Vector2(item.x,item.y);sprite.DrawFrame(canvas,action,Math.Max(0,(state.tick-item.spawnTick)/period)%a.Frames.Length,pos);
			canvas.DrawString(ThemeDB.FallbackFont,pos+new Vector2(-5,-4),Name(item.kind),HorizontalAlignment.Left,-1,10,new Color("233b54"));
		}
	}
	public void DrawInventory(Node2D canvas,PlayerView? player,int tickRate,bool showEffects=true)
	{
		void text(Vector2 p,string t,int size,Color c)=>canvas.DrawString(ThemeDB.FallbackFont,p,t,HorizontalAlignment.Left,-1,size,c);
		if(player==null||player.inventory.Length==0)return;
		var ink=new Color("dceaf9");var muted=new Color("8199b8");
		text(new Vector2(16,128),$"보석 {player.gems}",13,new Color("f5d77b"));
		text(new Vector2(16,162),"INVENTORY",14,ink);
		// At most four slots, laid out two per row; slot 3 sits at (90,282).
		for(int i=0;i<Math.Min(4,player.inventory.Length);i++)
		{
			var slot=player.inventory[i];var pos=new Vector2(16+i%2*74,178+i/2*104);
			canvas.DrawRect(new Rect2(pos,new Vector2(68,96)),new Color("112236"));canvas.DrawRect(new Rect2(pos,new Vector2(68,96)),new Color("27445c"),false);
			text(pos+new Vector2(9,20),InventoryControls.Labels[i],14,new Color("42c5f5"));
			if(slot.count>0)
			{
				if(_sprites.TryGetValue(slot.kind,out var sprite))
				{
					// Scales the first frame to fit 32x32 while keeping its aspect ratio: 64x48
					// scales by 0.5 to 32x24 and is centred with a (0,4) offset.
					var texture=sprite.Actions[0].Frames[0].Texture;var size=texture.GetSize();size*=Math.Min(32/size.X,32/size.Y);
					canvas.DrawTextureRect(texture,new Rect2(pos+new Vector2(18,25)+(new Vector2(32,32)-size)/2,size),false);
				}
				text(pos+new Vector2(36,20),"x"+slot.count,12,ink);
				var words=Name(slot.kind).Split(' ');for(int w=0;w<words.Length;w++)text(pos+new Vector2(4,72+w*12),words[w],9,muted);
			}
			else text(pos+new Vector2(14,53),"EMPTY",11,muted);
		}
		var equipped=player.equipped;var ep=new Vector2(16,390);
		canvas.DrawRect(new Rect2(ep,new Vector2(142,62)),new Color("193b50"));
		text(ep+new Vector2(9,16),"EQUIPPED",11,ink);
		text(ep+new Vector2(9,35),equipped.count>0?$"{Name(equipped.kind)} x{equipped.count} / 3":"EMPTY",13,ink);
		text(ep+new Vector2(9,53),"Left Shift: return one",11,muted);
		// Max(1,tickRate) keeps a zero tick rate from dividing by zero.
		if(showEffects&&player.invisibleTicks>0)text(new Vector2(16,560),$"INVISIBLE {player.invisibleTicks/(float)Math.Max(1,tickRate):0.0}s",13,new Color("42c5f5"));
		if(showEffects&&player.shieldTicks>0)text(new Vector2(16,584),$"SHIELD {player.shieldTicks/(float)Math.Max(1,tickRate):0.0}s",13,new Color("42c5f5"));
	}
	public void DrawEffects(Node2D canvas,Vector2 pos,PlayerView player,Snapshot state)
	{
		if(player.hp<=0||state.phase!="playing")return;
		if(player.shieldTicks>0&&_effects.TryGetValue("shield",out var shield))
		{
			// With the hit action's frame count 4 and period 2, ages 0 to 5 play hit frames 0 to
			// 2; the last frame is skipped and idle takes over.
			int age=state.tick-player.shieldHitTick;int action=0;int frame=0;
			if(player.shieldHitTick>=0&&shield.Actions.Length>1)
			{
				var hit=shield.Actions[1];int period=Math.Max(1,(int)Math.Ceiling(hit.DurationMs*state.tickRate/1000.0));
				if(age>=0&&age<(hit.Frames.Length-1)*period){action=1;frame=age/period;}
			}
			// Idle loops over every frame except the last; Max(1) avoids a zero modulus for a
			// one-frame action.
			if(action==0){var wait=shield.Actions[0];int period=Math.Max(1,(int)Math.Ceiling(wait.DurationMs*state.tickRate/1000.0));frame=state.tick/period%Math.Max(1,wait.Frames.Length-1);}
			shield.DrawFrame(canvas,action,frame,pos);
		}
		if(player.healTick>=0&&_effects.TryGetValue("heart",out var heart))
		{
			// The heart plays once from healTick, draws nothing before it, and stops after its
			// last frame.
			var heal=heart.Actions[0];int period=Math.Max(1,(int)Math.Ceiling(heal.DurationMs*state.tickRate/1000.0));int frame=(state.tick-player.healTick)/period;
			if(state.tick>=player.healTick&&frame<heal.Frames.Length)heart.DrawFrame(canvas,0,frame,pos);
		}
	}
	public void DrawRewards(Node2D canvas,Vector2 pos,PlayerView p,Snapshot state,bool hidden)
	{
		if(hidden||p.hp<=0||state.phase!="playing")return;
		// The gem reward shows for tickRate ticks, about one second, rising 0.3 pixels per tick.
		if(p.gemTick>=0&&state.tick-p.gemTick<state.tickRate&&_effects.TryGetValue("money",out var money))
		{
			var gp=pos+new Vector2(-14,-94-(state.tick-p.gemTick)*0.3f);
			money.DrawFrame(canvas,0,1,gp);
			money.DrawFrame(canvas,0,0,gp+new Vector2(12,0));
			canvas.DrawString(ThemeDB.FallbackFont,gp+new Vector2(28,0),"FICE",HorizontalAlignment.Left,-1,12,new Color("f5d77b"));
		}
		if(p.combo<=0||p.comboTicks<=0||!_effects.TryGetValue("combo",out var combo))return;
		int age=Math.Max(0,state.tick-p.comboTick);
		int show=Math.Max(1,(int)Math.Ceiling(combo.Actions[0].DurationMs*state.tickRate/1000.0));
		// Action 0 plays once over waitTicks, then action 1 loops. With 3 frames and show 2,
		// waitTicks is 6, so age 7 gives action 1, frame (7-6)/period.
		int waitTicks=combo.Actions[0].Frames.Length*show;
		int action=age>=waitTicks?1:0;
		int frame=action==0?age/show:(age-waitTicks)/Math.Max(1,(int)Math.Ceiling(combo.Actions[1].DurationMs*state.tickRate/1000.0))%combo.Actions[1].Frames.Length;
		combo.DrawFrame(canvas,action,frame,pos+new Vector2(p.combo>=2?-10:-30,-80));
		if(p.combo>=2&&_effects.TryGetValue("number",out var numbers))
		{
			string digits=p.combo.ToString();
			// Each digit selects the matching action of the number sprite. Digits are
			// right-aligned 14 pixels apart, and their frame advances every 6 ticks.
			for(int i=0;i<digits.Length;i++)numbers.DrawFrame(canvas,digits[i]-'0',age/6%numbers.Actions[digits[i]-'0'].Frames.Length,pos+new Vector2(-15-(digits.Length-1-i)*14,-80));
		}
	}
	/// <summary>
	/// Load also calls this to clear the previous map's sprites.
	/// </summary>
	public void Dispose(){foreach(var s in _sprites.Values)s.Dispose();_sprites.Clear();foreach(var s in _effects.Values)s.Dispose();_effects.Clear();}
}
public static class LegacyImage
{
	/// <summary>Load a legacy PNG outside Godot's texture importer.</summary>
	public static Image LoadPng(string path)
	{
		if(!FileAccess.FileExists(path))throw new InvalidOperationException("Missing PNG: "+path);
		var image=new Image();
		var error=image.LoadPngFromBuffer(FileAccess.GetFileAsBytes(path));
		// On failure the image is freed before throwing; on success the caller owns the returned
		// image.
		if(error!=Error.Ok||image.IsEmpty()){image.Dispose();throw new InvalidOperationException("Unable to decode PNG: "+path+" ("+error+")");}
		return image;
	}
}
}
