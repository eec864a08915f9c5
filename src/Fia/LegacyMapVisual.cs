using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Fia;
public sealed class LegacyMapVisual : IDisposable
{
 readonly LegacyMapData _data;LegacySprite _wallSprite;
 readonly Dictionary<string,ImageTexture> _textures=new Dictionary<string,ImageTexture>();
 readonly Dictionary<string,LegacySprite> _scenery=new Dictionary<string,LegacySprite>();
 LegacyMapVisual(LegacyMapData data){_data=data;}
 /// <summary>
 /// Produces lowercase hex SHA-256, so manifest and revision hashes must be stored in lowercase to
 /// compare equal.
 /// </summary>
 private static string Hash(byte[] bytes){ return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(); }
 public static LegacyMapVisual Load(ArenaMap expected)
 {
  if(expected.legacy==null) return null;
  // The id becomes part of a resource path, so only lowercase letters, digits and underscores are
  // accepted.
  if(!System.Text.RegularExpressions.Regex.IsMatch(expected.id,"^[a-z0-9_]+$")) throw new InvalidOperationException("Invalid map ID");
  // Three ids map to differently named folders; every other id is used as the folder name.
  var dir=expected.id switch{"training_training_0"=>"training","training_training_1"=>"training-walls","china_forest_0"=>"forest",_=>expected.id};
  var root="res://assets/legacy/"+dir+"/";
  if(!Godot.FileAccess.FileExists(root+"map.json")) throw new InvalidOperationException("Training assets missing. Run npm run assets:runtime.");
  using var doc=JsonDocument.Parse(Godot.FileAccess.GetFileAsString(root+"map.json"));
  var map=doc.RootElement.GetProperty("map");
  var revision=doc.RootElement.GetProperty("revision").GetString();
  // The revision must match the server's and also equal the hash of the raw "map" JSON text, so
  // any change to that text, even whitespace, fails the check.
  if(revision!=expected.revision || Hash(Encoding.UTF8.GetBytes(map.GetRawText()))!=revision) throw new InvalidOperationException("Training map differs from server. Regenerate matching assets.");
  var data=JsonSerializer.Deserialize<ArenaMap>(map);
  if(data.id!=expected.id || data.width!=expected.width || data.height!=expected.height || data.legacy?.version!=1) throw new InvalidOperationException("Invalid training map manifest");
  var visual=new LegacyMapVisual(data.legacy);
  // On any failure the partly built visual is disposed and the exception rethrown.
  try
  {
   foreach(var name in new[]{"ground.png","overlays.png","atlas.png"})
   {
    var bytes=Godot.FileAccess.GetFileAsBytes(root+name);
    // An image with no entry in the manifest's asset table fails just like a wrong hash.
    if(!data.legacy.assets.TryGetValue(name,out var hash) || Hash(bytes)!=hash) throw new InvalidOperationException("Map image checksum mismatch: "+name);
    using var image=new Image();
    if(image.LoadPngFromBuffer(bytes)!=Error.Ok) throw new InvalidOperationException("Invalid map PNG: "+name);
    visual._textures[name]=ImageTexture.CreateFromImage(image);
   }
   // Sprite names come from both command lists; empty names mean atlas drawing, and each name is
   // loaded once.
   foreach(var command in data.legacy.commands.Concat(data.legacy.baseCommands).Where(c=>c.spriteName.Length>0).DistinctBy(c=>c.spriteName))
   {
    if(!System.Text.RegularExpressions.Regex.IsMatch(command.spriteName,@"^[a-zA-Z0-9_-]+\.(spr|ksp)$")) throw new InvalidOperationException("Invalid scenery name");
    var sprite=LegacySprite.Load("res://assets/legacy/scenery/"+command.spriteName)??throw new InvalidOperationException("Missing scenery sprite");
    // Stored before its hash is checked, so a mismatching sprite is still disposed by the catch.
    visual._scenery[command.spriteName]=sprite;
    if(sprite.SourceHash!=command.spriteHash) throw new InvalidOperationException("Scenery hash mismatch");
   }
   if(data.legacy.wallEffect!=null)
   {
    visual._wallSprite=LegacySprite.Load("res://assets/legacy/wall-destroy");
    if(visual._wallSprite==null || visual._wallSprite.SourceHash!=data.legacy.wallEffect.sourceHash) throw new InvalidOperationException("Wall effect assets differ from server");
   }
   GD.Print($"FIA_MAP_LOADED id={data.id} revision={revision} cells={data.legacy.h1.Length} buildings={data.legacy.buildings.Length}");
   return visual;
  }
  catch{ visual.Dispose(); throw; }
 }
 public void DrawBase(Node2D canvas,Vector2 origin,Snapshot state)
 {
  var now=state.groundTiles;
  // Draw ground using base commands if available
  if(_data.baseCommands.Any(c=>c.kind=="ground"))
    foreach(var c in _data.baseCommands.Where(c=>c.kind=="ground")) DrawBaseCommand(canvas,origin,c,state);
  else
    canvas.DrawTexture(_textures["ground.png"],origin);
  // Redraws only tiles that differ from the baked ground, and only when the lengths match. Cells
  // are 32 pixels in a 21-wide grid: i=44 gives column 2, row 2, offset (64,64). Rects are [left,
  // top, right, bottom].
  if(now!=null && now.Length==_data.groundTiles.Length) for(int i=0;i<now.Length;i++) if(now[i]!=_data.groundTiles[i])
   {var r=_data.groundRects[now[i]];canvas.DrawTextureRectRegion(_textures["atlas.png"],new Rect2(origin+new Vector2((i%21)*32,(i/21)*32),new Vector2(32,32)),new Rect2(r[0],r[1],r[2]-r[0],r[3]-r[1]));}
  if(_data.baseCommands.Any(c=>c.kind=="overlay"))
    foreach(var c in _data.baseCommands.Where(c=>c.kind=="overlay")) DrawBaseCommand(canvas,origin,c,state);
  else
    canvas.DrawTexture(_textures["overlays.png"],origin);
 }
 void DrawBaseCommand(Node2D canvas, Vector2 origin, LegacyCommand c, Snapshot state)
 {
  // Each frame lasts floor(DurationMs*tickRate/1000)+1 ticks: 100 ms at 20 ticks per second gives
  // 3, so frame is tick/3 modulo the frame count. Only action 0 is used, placed by its first
  // frame's offset.
  if(_scenery.TryGetValue(c.spriteName,out var spr))
  {int delay=Math.Max(1,(int)Math.Floor(spr.Actions[0].DurationMs*state.tickRate/1000.0)+1);spr.DrawFrame(canvas,0,state.tick/delay%spr.Actions[0].Frames.Length,origin+new Vector2(c.x,c.y)-spr.Actions[0].Frames[0].Offset);}
  else{var s=c.sourceRect;canvas.DrawTextureRectRegion(_textures["atlas.png"],new Rect2(origin+new Vector2(c.x,c.y),new Vector2(s[2]-s[0],s[3]-s[1])),new Rect2(s[0],s[1],s[2]-s[0],s[3]-s[1]));}
 }
 public void DrawBuilding(Node2D canvas,Vector2 origin,int index,Snapshot state)
 {
  var b=_data.buildings[index];var view=state.buildings.FirstOrDefault(v=>v.id==index+1);
  // Plays the wall effect from hitTick: 50 ms at 20 ticks per second gives 2 ticks per frame. Past
  // the last frame it falls through to normal drawing.
  if(view!=null && view.hitTick>=0 && _wallSprite!=null && _data.wallEffect!=null)
  {int delay=(int)Math.Floor(_data.wallEffect.delayMs*state.tickRate/1000.0)+1;int f=(state.tick-view.hitTick)/Math.Max(1,delay);if(f<_wallSprite.Actions[0].Frames.Length){var offset=_wallSprite.Actions[0].Frames[0].Offset;_wallSprite.DrawFrame(canvas,0,f,origin+new Vector2(b.x,b.y)-offset);return;}}
  // A destroyed building draws nothing once its effect ends; with no view it draws normally.
  if(view?.hp==0) return;
  // Snapshot ids are index+1, commands use index. Atlas-drawn building parts take
  // objectRects[view.tile] when in range, else the command's own rect.
  foreach(var c in _data.commands) if((c.kind=="building"&&c.id==index)||(c.kind=="dependentOverlay"&&c.owner==index))
  {if(_scenery.TryGetValue(c.spriteName,out var spr)){int delay=Math.Max(1,(int)Math.Floor(spr.Actions[0].DurationMs*state.tickRate/1000.0)+1);spr.DrawFrame(canvas,0,state.tick/delay%spr.Actions[0].Frames.Length,origin+new Vector2(c.x,c.y)-spr.Actions[0].Frames[0].Offset);continue;}var r=c.kind=="building"&&view!=null&&_data.objectRects.Length>view.tile?_data.objectRects[view.tile]:c.sourceRect;canvas.DrawTextureRectRegion(_textures["atlas.png"],new Rect2(origin+new Vector2(c.x,c.y),new Vector2(r[2]-r[0],r[3]-r[1])),new Rect2(r[0],r[1],r[2]-r[0],r[3]-r[1]));}
 }
 public void Dispose(){foreach(var t in _textures.Values)t.Dispose();_textures.Clear();_wallSprite?.Dispose();foreach(var value in _scenery.Values)value.Dispose();_scenery.Clear();}
}
