/*
 * Drives a simple training opponent and renders the training overlay. TrainingBot.Input turns one
 * snapshot into a move, an aim and an attack flag. With ammo it shoots; otherwise it walks a clear
 * L-shaped path toward a tile with id 16 to 33 near the opponent. TrainingPanel.View refreshes
 * labels and buttons from the snapshot's TrainingState, and its buttons pass command strings to
 * the Command and Leave callbacks. TrainingVisual draws course scenery and targets from the same
 * state onto a canvas and disposes the textures it owns.
 */
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;
namespace Fia;
public static class TrainingBot {
  public static (Vector2 move,Vector2 aim,bool attack) Input(ArenaMap map, Snapshot state, PlayerView me, PlayerView other) {
    if(me.action>=8)return(Vector2.Zero,Vector2.Left,false);
    // With ammo the bot stays put, aims at the opponent and fires unless the opponent is marked
    // safe.
    if(me.ammo>0) {var to=new Vector2(other.x-me.x,other.y-me.y).Normalized();return(Vector2.Zero,to,!other.safe);}
    var legacy=map.legacy;
    // Live ground tiles take precedence over the map's. Index i maps to column i%21 and row i/21
    // at 32-pixel spacing, so index 22 sits at (68, 55). Only ids 16 to 33 within 260 pixels of
    // the opponent qualify, nearest to the bot first by Manhattan distance.
    foreach(var tile in (state.groundTiles.Length!=0?state.groundTiles:legacy.groundTiles).Select((t,i)=>(t,p:new Vector2((i%21)*32+36,(i/21)*32+23)))
      .Where(v=>v.t>=16&&v.t<=33&&v.p.DistanceTo(new Vector2(other.x,other.y))<260).OrderBy(v=>Mathf.Abs(v.p.X-me.x)+Mathf.Abs(v.p.Y-me.y))) {
      var p=tile.p;
      // Free adds the movement rectangle offsets to the position and rejects anything outside the
      // map. It then scans the 8-pixel cells covered in h1, at 84 cells per row: 0 is open, 255
      // always blocks, and any other id blocks unless a building with that id has 0 hp.
      bool Free(float x,float y){var r=legacy.movementRect;int left=((int)x)+r[0],top=((int)y)+r[1],right=((int)x)+r[2],bottom=((int)y)+r[3];if(left<0||top<0||right>=map.width||bottom>=map.height)return false;for(int uy=top/8;uy<=bottom/8;uy++)for(int ux=left/8;ux<=right/8;ux++){int id=legacy.h1[uy*84+ux];if(id!=0&&(id==255||!state.buildings.Any(building=>building.id==id&&building.hp==0)))return false;}return true;}
      // Samples the segment about every 3 pixels, endpoints included, so a 10-pixel segment gives
      // s=4 and checks 0, 2.5, 5, 7.5 and 10. Math.Max reduces a zero-length segment to one check
      // at its start.
      bool SegmentFree(float x1,float y1,float x2,float y2){int s=(int)Math.Ceiling((new Vector2(x2-x1,y2-y1)).Length()/3f);for(int i=0;i<=s;i++)if(!Free(x1+(x2-x1)*i/Math.Max(1,s),y1+(y2-y1)*i/Math.Max(1,s)))return false;return true;}
      // Only an L-shaped route, horizontal leg then vertical leg, is tested, and the first tile
      // that passes is chosen.
      if(SegmentFree(me.x,me.y,p.X,me.y)&&SegmentFree(p.X,me.y,p.X,p.Y)){
        // The X gap is closed first, then the Y gap, each to within 8 pixels, before the attack
        // flag is set.
        if(Mathf.Abs(p.X-me.x)>8)return(new Vector2(Mathf.Sign(p.X-me.x),0),Vector2.Left,false);
        if(Mathf.Abs(p.Y-me.y)>8)return(new Vector2(0,Mathf.Sign(p.Y-me.y)),Vector2.Left,false);
        return(Vector2.Left,Vector2.Left,true);
      }
    }
    // With no reachable tile the bot stays idle.
    return(Vector2.Zero,Vector2.Left,false);
  }
}
/// <summary>
/// The -1 defaults mean unset. Director falls back to direction for action and to animation for
/// frame, room -1 matches no hole, and effectFrame -1 draws no effect.
/// </summary>
public sealed class TrainingTarget { public int id{get;set;} public float x{get;set;} public float y{get;set;} public int direction{get;set;} public int room{get;set;}=-1; public int action{get;set;}=-1; public int frame{get;set;}=-1; public string state{get;set;}=""; public bool visible{get;set;}=true; public bool frozen{get;set;} public int iceAction{get;set;} public int iceFrame{get;set;} public int expires{get;set;} public float effectX{get;set;} public float effectY{get;set;} public int effectFrame{get;set;}=-1; }
public sealed class TrainingHazard { public int id{get;set;} public float x{get;set;} public float y{get;set;} public int born{get;set;} public int action{get;set;} public int frame{get;set;} }
public sealed class TrainingState { public int stage{get;set;} public string course{get;set;}="";public string title{get;set;}="";public string instruction{get;set;}="";public int score{get;set;} public int goal{get;set;} public string status{get;set;}="briefing";public bool pin{get;set;} public bool autoAmmo{get;set;} public TrainingTarget[] targets{get;set;}=Array.Empty<TrainingTarget>(); public TrainingHazard[] hazards{get;set;}=Array.Empty<TrainingHazard>(); }
public partial class TrainingPanel : Control {
  public Func<string,Task>? Command; public Func<Task>? Leave; Panel _panel=null!; Label _title=null!,_instruction=null!,_progress=null!,_result=null!; Button _start=null!,_next=null!,_retry=null!; PanelContainer _outcome=null!;
  public override void _Ready() {
    Position=new Vector2(184,8);Size=new Vector2(928,128);MouseFilter=MouseFilterEnum.Ignore;
    _panel=new Panel{Size=Size,MouseFilter=MouseFilterEnum.Ignore};AddChild(_panel);
    _title=Label("",new Vector2(16,5),23,new Vector2(520,32)); _progress=Label("",new Vector2(16,39),16,new Vector2(520,25)); _instruction=Label("",new Vector2(16,66),16,new Vector2(896,58)); _instruction.AutowrapMode=TextServer.AutowrapMode.WordSmart;_instruction.Size=new Vector2(896,58);
    _start=Button("시작",new Vector2(548,8),()=>Send("start")); _next=Button("다음 단계",new Vector2(548,8),()=>Send("next")); _retry=Button("다시 하기",new Vector2(672,8),()=>Send("retry")); Button("훈련 종료",new Vector2(796,8),()=>Exit());
    // The panel starts hidden; View shows it once a snapshot carries training state.
    _outcome=new PanelContainer{Position=new Vector2(205,295),Size=new Vector2(510,110),MouseFilter=MouseFilterEnum.Ignore};AddChild(_outcome);_result=new Label{HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};_result.AddThemeFontSizeOverride("font_size",22);_outcome.AddChild(_result);Hide();}
  Label Label(string text,Vector2 at,int size,Vector2 bounds) { var l=new Label{Text=text,Position=at,Size=bounds};l.AddThemeFontSizeOverride("font_size",size);AddChild(l);return l;}
  Button Button(string text,Vector2 at,Action action) { var b=new Button{Text=text,Position=at,Size=new Vector2(115,38),FocusMode=FocusModeEnum.None};b.Pressed+=action;AddChild(b);return b;}
  /// <summary>
  /// Exceptions from the callbacks are caught and shown in the instruction label instead of
  /// escaping the button handler.
  /// </summary>
  async Task Send(string action){try{await(Command?.Invoke(action)??Task.CompletedTask);}catch(Exception e){_instruction.Text=e.Message;}}
  async Task Exit(){try{await(Leave?.Invoke()??Task.CompletedTask);}catch(Exception e){_instruction.Text=e.Message;}}
  public void View(Snapshot snapshot) { var t=snapshot.training; Visible=t!=null;if(t==null)return;
    // During an active non-tutorial stage the instruction is hidden and the panel shrinks to its
    // top 66 pixels.
    _title.Text=t.title;_instruction.Text=t.instruction;_instruction.Visible=t.status!="active"||t.course=="tutorial";_panel.Size=new Vector2(928,_instruction.Visible?128:66);
    // Counts above 10000000 read as unlimited. Otherwise ticks are divided by 60 for whole
    // seconds, so 1830 ticks show 30.
    var time=snapshot.remainingTicks>10000000?"시간 제한 없음":$"남은 시간 {Math.Max(0,snapshot.remainingTicks/60)}초";
    _progress.Text=(t.goal>0?$"진행 {t.score} / {t.goal}":$"기록 {t.score}")+"  ·  "+time;
    // Start and next share one position but appear only in the briefing and passed states. Next is
    // disabled from stage 5 in the tutorial and from stage 10 elsewhere.
    _start.Visible=t.status=="briefing";_next.Visible=t.status=="passed";_next.Disabled=t.stage>=(t.course=="tutorial"?5:10);_retry.Disabled=t.status=="briefing";_outcome.Visible=t.status!="active";
    // Any status other than briefing or passed gets the failure text, though the overlay is hidden
    // while active.
    _result.Text=t.status=="briefing"?"안내를 읽고 시작을 누르세요":t.status=="passed"?(t.course=="tutorial"&&t.stage==5?"초보자 과정 완료!\n훈련 종료 후 홀에서 대전에 참여하세요.":"성공! 다음 단계에 도전하세요."):"훈련 실패 · 다시 도전하세요.";}
}
public sealed class TrainingVisual:IDisposable{
  static Texture2D Load(string name){using var image=LegacyImage.LoadPng("res://assets/legacy/ui/"+name+".png");return ImageTexture.CreateFromImage(image);}
  readonly LegacySprite _director=LegacySprite.Load("res://assets/legacy/ui/director_jung");
  readonly LegacySprite _whirlwind=LegacySprite.Load("res://assets/legacy/ui/training2_whirlwind");
  readonly LegacySprite _circle=LegacySprite.Load("res://assets/legacy/ui/training3_circle");readonly Texture2D _up=Load("training-hole-up"),_down=Load("training-hole-down"),_step=Load("training-step");
  static readonly Vector2[] Holes={new(70,90),new(190,90),new(310,90),new(430,90),new(550,90),new(70,190),new(550,190),new(70,290),new(550,290),new(70,390),new(550,390),new(70,490),new(190,490),new(310,490),new(430,490),new(550,490)};
  static readonly Vector2[] Whirls={new(35,85),new(570,85),new(35,510),new(570,510)};
  static readonly Vector2[] Circles={new(30,90),new(300,90),new(560,90),new(30,260),new(560,260),new(30,470),new(300,470),new(560,470)};
  /// <summary>
  /// Only the director and whirlwind hashes are compared against the map's trainingNpc sources; a
  /// map without that data skips the check.
  /// </summary>
  public void Validate(ArenaMap map){var npc=map.legacy?.trainingNpc;if(npc!=null&&(_director.SourceHash!=npc.sources["director"]||_whirlwind.SourceHash!=npc.sources["whirlwind"]))throw new InvalidOperationException("Training NPC assets differ from server. Regenerate assets.");}
  void Director(Node2D canvas,Fia.TrainingTarget target,Vector2 origin,double elapsed){if(!target.visible)return;var action=target.action>=0?target.action:target.direction;var frame=target.frame>=0?target.frame:_director.FrameIndex(action,elapsed,true);_director.DrawFrame(canvas,action,frame,origin+new Vector2(target.x,target.y));}
  public void Draw(Node2D canvas,TrainingState training,Vector2 origin,double elapsed){
    // Each of the 16 holes draws its top, then the step and director for targets whose room
    // matches, then its lower half 18 pixels down drawn over them. The step's y works out to
    // origin.y + target.y - 13, so a target at y 100 gets its step at origin.y + 87.
    if(training.course=="angle")for(int i=0;i<Holes.Length;i++){var v=origin+Holes[i];canvas.DrawTexture(_up,v);foreach(var target in training.targets)if(target.room==i){canvas.DrawTexture(_step,v+new Vector2(15,2+target.y-Holes[i].Y-15));Director(canvas,target,origin,elapsed);}canvas.DrawTexture(_down,v+new Vector2(0,18));}
    else{
      if(training.course=="timing")foreach(var v in Whirls)_whirlwind.Draw(canvas,0,elapsed,origin+v,1,true);
      if(training.course=="dodge")foreach(var v in Circles)_circle.Draw(canvas,0,elapsed,origin+v,1,true);
      // Other courses draw their fixed scenery first, then every target plus any whirlwind effect
      // frame at that target's effect position.
      foreach(var target in training.targets){Director(canvas,target,origin,elapsed);if(target.effectFrame>=0)_whirlwind.DrawFrame(canvas,1,target.effectFrame,origin+new Vector2(target.effectX,target.effectY));}
    }
  }
  /// <summary>
  /// Releases all three sprites and three textures created by the field initializers.
  /// </summary>
  public void Dispose(){_director.Dispose();_whirlwind.Dispose();_circle.Dispose();_up.Dispose();_down.Dispose();_step.Dispose();}
}
