/*
 * Turns server snapshots of snowballs and impact events into per-frame render views drawn a few
 * ticks behind the newest confirmed tick. Receive files each accepted snapshot into per-id flight
 * tracks and a deduplicated impact table, starting fresh on a new round or a waiting phase.
 * Advance moves a fractional render tick toward that delayed target, at a speed corrected by how
 * far it has drifted, and prunes whatever it has passed. Samples reads both tables at that tick,
 * interpolating flight positions and deriving animation action and frame from elapsed ticks.
 * Verify drives this cycle with synthetic snapshots and loaded sprites.
 */
using System; using System.Collections.Generic; using System.Linq;
using Colyseus.Schema; using Godot;
namespace Fia;
public sealed class SnowPresentation
{
    /// <summary>
    /// Tracks are keyed by snowball id and impacts by impact id; an impact whose id matches a track
    /// ends that track's flight.
    /// </summary>
    readonly Dictionary<int,Track> _tracks = new(); readonly Dictionary<int,SnowImpact> _impacts = new();
    /// <summary>
    /// _latest is the newest accepted tick and is -1 until the first snapshot after a reset;
    /// _baseline is that first snapshot's tick; _time is the fractional render tick; _age is
    /// seconds since the last accepted snapshot.
    /// </summary>
    int _latest = -1, _round = -1, _baseline, _rate = 60; double _time, _age;
    /// <summary>
    /// The render delay in ticks is a twelfth of a second's worth; at 60 ticks/s it is 4 + 1 = 5
    /// ticks.
    /// </summary>
    double Delay => _rate / 15.0 + _rate / 60.0;
    public double RenderTick => _time;
    sealed class Track
    {
        /// <summary>
        /// Tick is the snapshot tick Ball was last seen in, Removed is the tick from which it is
        /// hidden and later dropped, and End is the impact that finishes its flight.
        /// </summary>
        public SnowView Ball; public int Tick; public int? Removed; public SnowImpact End;
    }
    public void Reset()
    {
        _tracks.Clear(); _impacts.Clear();
        _latest = -1; _round = -1; _time = 0; _age = 0;
    }
    public void Receive(Snapshot s)
    {
        // Snapshots from an earlier round, or no newer than the last accepted tick, are dropped
        // whole, so duplicates and late arrivals change nothing.
        if (s.round < _round || s.tick <= _latest) return;
        // Reset runs before first is read, so a new round or a waiting phase is treated as a fresh
        // start.
        if (s.round != _round || s.phase == "waiting") Reset();
        bool first = _latest < 0;
        _rate = Math.Max(1, s.tickRate);
        _round = s.round;
        // The first snapshot places the render tick one Delay behind it, and impacts at or before
        // _baseline are skipped from then on, so history is not replayed after a join or
        // reconnect.
        if (first) { _time = s.tick - Delay; _baseline = s.tick; }
        _latest = s.tick; _age = 0;
        // When render time trails by more than three delays it jumps instead of catching up
        // slowly; at 60 ticks/s, a render tick of 70 against a snapshot at 90 is under 90 - 15 and
        // becomes 85.
        if (_time < s.tick - Delay * 3) _time = s.tick - Delay;
        var live = s.snowballs.Select(b => b.id).ToHashSet();
        // A ball missing from this snapshot is hidden from this tick on, but an earlier Removed
        // mark is kept.
        foreach (var pair in _tracks) if (!live.Contains(pair.Key) && pair.Value.Removed is null) pair.Value.Removed = s.tick;
        foreach (var b in s.snowballs)
        {
            if (!_tracks.TryGetValue(b.id, out var track)) _tracks[b.id] = track = new();
            track.Ball = b; track.Tick = s.tick; track.Removed = null;
        }
        foreach (var impact in s.impacts)
        {
            if (impact.round != s.round || impact.tick <= _baseline || impact.tick > s.tick || s.tick - impact.tick > (impact.kind is (int)WeaponKind.Lockdown or (int)WeaponKind.Trap ? 600 : 120)) continue;
            // TryAdd keeps the first copy of an id, so an impact repeated within or across
            // snapshots does not restart its animation.
            _impacts.TryAdd(impact.id, impact);
            // This runs after the ball loop, so a ball still listed in this snapshot is
            // nonetheless ended at the impact tick and then steered to the impact point by
            // Samples.
            if (_tracks.TryGetValue(impact.id, out var track)) { track.Removed = impact.tick; track.End = impact; }
        }
    }
    public void Advance(double seconds)
    {
        if (_latest < 0) return;
        seconds = Math.Max(0, seconds);
        // The server tick is extrapolated by elapsed time, but never more than one Delay past
        // _latest; the render target is that value minus Delay.
        var predicted = _latest + Math.Min(_age * _rate, Delay);
        var error = predicted - Delay - _time;
        // Errors within rate/30 ticks are ignored, and the excess is doubled and later capped at a
        // tenth of the rate; at rate 60 with _latest 20, _age 0 and _time 12, the error is 3, the
        // excess 1, and the speed 62 ticks/s.
        var correction = Math.Sign(error) * Math.Max(0, Math.Abs(error) - _rate / 30.0) * 2.0;
        var speed = _rate + Math.Clamp(correction, -_rate * .1, _rate * .1);
        // The render tick never passes _latest, so a stall in snapshots freezes motion rather than
        // running ahead of confirmed ticks.
        _age += seconds; _time = Math.Min(_latest, _time + seconds * speed);
        foreach (var id in _tracks.Where(p => p.Value.Removed is {} r && r <= _time).Select(p => p.Key).ToArray()) _tracks.Remove(id);
        // Impacts expire under the same age windows Receive uses, here measured against render
        // time.
        foreach (var id in _impacts.Where(p => _time - p.Value.tick > (p.Value.kind is (int)WeaponKind.Lockdown or (int)WeaponKind.Trap ? 600 : 120)).Select(p => p.Key).ToArray()) _impacts.Remove(id);
    }
    /// <summary>
    /// Gives ticks per animation frame from the action's DurationMs: Lockdown rounds up, every
    /// other kind floors and adds one, with a minimum of 1. At 60 ticks/s, 50 ms is exactly 3
    /// ticks, so Lockdown gets 3 and the others get 4.
    /// </summary>
    static int Period(LegacySprite.Action action, int rate, int kind = 0) =>
        Math.Max(1, kind == (int)WeaponKind.Lockdown ? (int)Math.Ceiling(action.DurationMs * rate / 1000.0) : (int)Math.Floor(action.DurationMs * rate / 1000.0) + 1);
    /// <summary>
    /// Yields one view for each visible track, then one for each impact still animating. weapon
    /// chooses a sprite by kind; when it is absent or returns null, sprite is used instead.
    /// </summary>
    public IEnumerable<SnowView> Samples(LegacySprite sprite, Func<int,LegacySprite> weapon = null)
    {
        foreach (var track in _tracks.Values)
        {
            var ball = track.Ball;
            if (_time < ball.bornTick || track.Removed is {} remove && remove <= _time) continue;
            // Velocity is per tick; because _time usually trails track.Tick, this usually moves
            // the ball back along its path from the last snapshot position.
            var position = new Vector2(ball.x, ball.y) + new Vector2(ball.vx, ball.vy) * (float)(_time - track.Tick);
            var end = track.End;
            if (end is not null && end.tick > track.Tick && _time >= track.Tick)
            {
                // Once render time passes the last sighting, the ball is lerped toward the later
                // impact point; seen at 12 with an impact at 14, it is halfway there at tick 13.
                var t = (float)Math.Clamp((_time - track.Tick) / (end.tick - track.Tick), 0, 1);
                position = new Vector2(ball.x, ball.y).Lerp(new Vector2(end.x, end.y), t);
            }
            // Bound balls follow their confirmed trail until render time reaches the last
            // sighting, using the nearest end point outside the trail; in Verify, trail points at
            // ticks 7 and 8 with x of 36 and 30 give x 33 at tick 7.5.
            if (ball.kind == (int)WeaponKind.Bound && ball.trail.Length > 0 && _time <= track.Tick)
            {
                var before = ball.trail.LastOrDefault(p => p.tick <= _time) ?? ball.trail[0];
                var after = ball.trail.FirstOrDefault(p => p.tick >= _time) ?? ball.trail[^1];
                var span = after.tick == before.tick ? 0 : Math.Clamp((_time - before.tick) / (after.tick - before.tick), 0, 1);
                position = new Vector2(before.x, before.y).Lerp(new Vector2(after.x, after.y), (float)span);
            }
            var frame = ball.frame; var action = ball.action;
            var currentSprite = weapon?.Invoke(ball.kind) ?? sprite;
            if (currentSprite is not null && ball.action >= 0 && ball.action < currentSprite.Actions.Length)
            {
                // SnowBomb cycles over all but its last frame, and the count never drops below 1.
                var loop=currentSprite.Actions[ball.action]; int count=Math.Max(1,loop.Frames.Length-(ball.kind==(int)WeaponKind.SnowBomb?1:0));
                frame=(int)((_time-ball.bornTick)/Period(loop,_rate,ball.kind))%count;
            }
            if(ball.kind==(int)WeaponKind.Trap && currentSprite is not null)
            {
                // A trap idles on action 0 for Frames.Length-1 periods, so its idle frame stays
                // below the last one, then loops action 1.
                var age=Math.Max(0,_time-ball.bornTick); var idleEnd=(currentSprite.Actions[0].Frames.Length-1)*Period(currentSprite.Actions[0],_rate);
                action=age<idleEnd?0:1;
                frame=action==0?(int)(age/Period(currentSprite.Actions[0],_rate)):(int)((age-idleEnd)/Period(currentSprite.Actions[1],_rate))%currentSprite.Actions[1].Frames.Length;
            }
            yield return new SnowView { id=ball.id, owner=ball.owner, kind=ball.kind, x=position.X, y=position.Y, action=action, frame=frame, palette=ball.palette, power=ball.power };
        }
        foreach (var impact in _impacts.Values)
        {
            var impactSprite = weapon?.Invoke(impact.kind) ?? sprite;
            if (impactSprite is null || _time < impact.tick || impact.action < 0 || impact.action >= impactSprite.Actions.Length) continue;
            int action = impact.action; var age = _time - impact.tick;
            // SnowBomb, Lockdown and Trap spend their age stage by stage. A stage normally lasts
            // Frames.Length-1 periods, Trap's action 2 lasts its full length, and Lockdown's
            // action 2 repeats for ceil(5000/DurationMs) periods; running past the last action
            // means the effect is over.
            while (impact.kind is (int)WeaponKind.SnowBomb or (int)WeaponKind.Lockdown or (int)WeaponKind.Trap && action < impactSprite.Actions.Length)
            {
                var duration = impact.kind==(int)WeaponKind.Lockdown&&action==2
                    ? Math.Ceiling(5000.0/impactSprite.Actions[2].DurationMs)*Period(impactSprite.Actions[2],_rate,(int)WeaponKind.Lockdown)
                    : (impactSprite.Actions[action].Frames.Length - (impact.kind==(int)WeaponKind.Trap&&action==2 ? 0 : 1)) * Period(impactSprite.Actions[action],_rate,impact.kind);
                if (age < duration) break;
                age -= duration;
                action++;
            }
            if (action >= impactSprite.Actions.Length) continue;
            var stageAction = impactSprite.Actions[action];
            int frame = (int)(age / Period(stageAction,_rate,impact.kind));
            if(impact.kind==(int)WeaponKind.Lockdown&&action==2) frame%=stageAction.Frames.Length;
            // A stage's last frame is never emitted, except in Lockdown's and Trap's action 2, so
            // a single-stage kind vanishes after Frames.Length-1 periods.
            if (frame < stageAction.Frames.Length - ((impact.kind is (int)WeaponKind.Lockdown or (int)WeaponKind.Trap) && action == 2 ? 0 : 1))
                yield return new SnowView { id=impact.id, owner=impact.owner, kind=impact.kind, x=impact.x, y=impact.y, action=action, frame=frame, palette=impact.palette };
        }
    }
    static void Check(bool ok,string message){ if(!ok) throw new Exception("Snow presentation: "+message); }
    /// <summary>
    /// The ball's x is tick*6.8, which is 6.8 per tick and 408 per second at 60 ticks/s.
    /// </summary>
    static Snapshot S(int tick,int round=1) => new() {tick=tick,round=round,tickRate=60,phase="playing",snowballs=[new(){id=1,bornTick=0,x=tick*6.8f,vx=6.8f,action=2}]};
    public static void Verify()
    {
        foreach(var rate in new[]{30,60,144})
        {
            var presentation=new SnowPresentation(); presentation.Receive(S(12));
            double previous=presentation.Samples(null).Single().x;
            // The interior snapshot schedule is a 60 FPS wall-clock schedule; the
            // renderer must move along that same schedule at 30, 60 or 144 FPS.
            for(int frame=1;frame<=rate*2;frame++)
            {
                // This is the newest 4-tick snapshot due by this frame's wall time; at rate 30,
                // frame 1 gives (12+2)/4, which is 3, so 12, already held, and frame 2 gives 16.
                var expected=(int)((12+frame*60.0/rate)/4)*4;
                if(expected>presentation._latest) presentation.Receive(S(expected));
                presentation.Advance(1.0/rate);
                double x=presentation.Samples(null).Single().x;
                Check(x>previous,"flight progresses on every render frame at "+rate+" FPS");
                Check(Math.Abs(x-previous-408.0/rate)<408.0/rate*.12,$"stable velocity FPS={rate} frame={frame} dx={x-previous} time={presentation._time} latest={presentation._latest}");
                previous=x;
            }
            presentation.Receive(S(4)); Check(presentation._latest>4,"reject old snapshots");
            // After two seconds without snapshots the render tick must still sit at or below
            // _latest.
            presentation.Advance(2); Check(presentation.RenderTick<=presentation._latest,"stall cannot fly through unconfirmed walls");
        }
        // Snapshots arriving 0..12 ms late at 60 ticks/s must keep the flight
        // moving forward on every render frame.
        var jitter=new SnowPresentation(); jitter.Receive(S(12));
        int next=16; double last=jitter.Samples(null).Single().x;
        for(int frame=1;frame<=360;frame++)
        {
            // Snapshot next arrives (next-12)/60 s after the start, plus 0, 4, 8 or 12 ms chosen
            // by next/4 % 4.
            double target=frame/60.0; double arrival=((next-12)/60.0)+(next/4%4)*.004;
            while(arrival<=target)
            {
                jitter.Receive(S(next)); next+=4;
                arrival=((next-12)/60.0)+(next/4%4)*.004;
            }
            jitter.Advance(1.0/60);
            double x=jitter.Samples(null).Single().x;
            Check(x>last&&x-last<7.5,"0..12 ms arrival jitter keeps flight continuous");
            last=x;
        }

        using var sprite=LegacySprite.Load("res://assets/legacy/snowball")??throw new Exception("Missing snow sprite");
        var p=new SnowPresentation(); p.Receive(S(12));
        var impact=new SnowImpact{id=1,tick=14,round=1,x=88.4f,y=0,action=3,palette=2};
        // The impact is listed twice and also ends ball 1's flight at tick 14.
        var snap=new Snapshot{tick=16,round=1,tickRate=60,phase="finished",impacts=[impact,impact]}; p.Receive(snap);
        // The hit animation stays visible and stops at the confirmed endpoint.
        for(int f=0;f<9;f++) p.Advance(1.0/60);
        // After nine frames render time has passed 14, so the ball is gone and only the burst
        // remains, at the impact's x.
        var burst=p.Samples(sprite,null).Single(); Check(burst.action==3&&burst.palette==2&&burst.x==impact.x,"last hit stops at confirmed endpoint and keeps palette");
        p.Receive(snap); Check(p.Samples(sprite,null).Count()==1,"duplicate snapshot/event does not restart burst");
        p.Receive(new Snapshot{tick=80,round=1,tickRate=60,phase="finished",impacts=[impact]}); p.Advance(1); Check(!p.Samples(sprite,null).Any(),"burst expires once, including after match ends");
        // The impact belongs to round 1 and its tick is before the new baseline of 81, so it is
        // skipped.
        p.Receive(new Snapshot{tick=81,round=2,tickRate=60,phase="playing",impacts=[impact]}); Check(!p.Samples(sprite,null).Any(),"round reset drops old effects");
        // After Reset, snap's tick 16 becomes the baseline, and the impact at 14 is not after it.
        p.Reset(); p.Receive(snap); Check(!p.Samples(sprite,null).Any(),"reconnect skips historical impacts");
        var longImpact=new SnowImpact{id=2,tick=18,round=1,x=42,y=32,action=5};
        // The render tick moves from 11 up to the cap of 20, two ticks past an impact that never
        // had a track.
        p.Receive(new Snapshot{tick=20,round=1,tickRate=60,phase="playing",impacts=[longImpact]}); p.Advance(.15);
        Check(p.Samples(sprite,null).Single().id==2,"burst delivered even if entire flight falls between snapshots");

        foreach(int size in new[]{1,3,5,7,9})
        {
            var sizedBurst=new SnowPresentation(); sizedBurst.Receive(new Snapshot{tick=1,round=1,tickRate=60,phase="playing"});
            var raw=new SnowImpact{id=size,tick=4,round=1,action=size,palette=6}; sizedBurst.Receive(new Snapshot{tick=8,round=1,tickRate=60,phase="playing",impacts=[raw]});
            // Setting _time directly bypasses Advance; 2.5 periods after the impact tick must show
            // frame 2.
            sizedBurst._time=4+Period(sprite.Actions[size],60)*2+.5; Check(sizedBurst.Samples(sprite,null).Single().frame==2,"original per-size burst timing");
            sizedBurst._time=4+Period(sprite.Actions[size],60)*(sprite.Actions[size].Frames.Length-1); Check(!sizedBurst.Samples(sprite,null).Any(),"source destroy end frame");
        }

        var bounce=new SnowPresentation();
        bounce.Receive(new Snapshot{tick=12,round=1,tickRate=60,phase="playing",snowballs=[new(){id=8,kind=(int)WeaponKind.Bound,bornTick=0,x=20,vx=-6,trail=[new(){tick=6,x=30},new(){tick=7,x=36},new(){tick=8,x=30},new(){tick=12,x=20}]}]});
        bounce._time=7.5; Check(Math.Abs(bounce.Samples(null).Single().x-33)<.01,"Bound uses confirmed bounce segments");
        using var bombSprite=LegacySprite.Load("res://assets/legacy/weapons/snowbomb.ksp")??throw new Exception("Missing bomb");
        using var empSprite=LegacySprite.Load("res://assets/legacy/weapons/shockwave.ksp")??throw new Exception("Missing EMP");
        LegacySprite weapon(int kind)=>kind==(int)WeaponKind.SnowBomb?bombSprite:kind==(int)WeaponKind.EMP?empSprite:null;
        foreach(int kind in new[]{(int)WeaponKind.SnowBomb,(int)WeaponKind.EMP})
        {
            var presentation=new SnowPresentation();
            presentation.Receive(new Snapshot{tick=1,round=1,tickRate=60,phase="playing"});
            var hit=new SnowImpact{id=kind,kind=kind,tick=4,round=1,action=1};
            presentation.Receive(new Snapshot{tick=8,round=1,tickRate=60,phase="finished",impacts=[hit]});
            var weaponSprite=weapon(kind); double offset=0;
            for(int action=1;action<weaponSprite.Actions.Length;action++)
            {
                // The offset adds each stage's Frames.Length-1 periods, mirroring the stage walk
                // in Samples.
                presentation._time=4+offset+Period(weaponSprite.Actions[action],60)*2;
                var view=presentation.Samples(sprite,weapon).Single();
                Check(view.kind==kind&&view.action==action&&view.frame==2,"special action timing after final hit");
                offset += (weaponSprite.Actions[action].Frames.Length-1)*Period(weaponSprite.Actions[action],60);
            }
            presentation._time=4+offset; Check(!presentation.Samples(sprite,weapon).Any(),"special blast ends without looping");
        }
        using var lockdownSprite=LegacySprite.Load("res://assets/legacy/weapons/lockdown.ksp")??throw new Exception("Missing lockdown");
        LegacySprite lockdownWeapon(int kind)=>kind==(int)WeaponKind.Lockdown?lockdownSprite:null;
        var lockdown=new SnowPresentation(); lockdown.Receive(new Snapshot{tick=1,round=1,tickRate=60,phase="playing"});
        var instant=new SnowImpact{id=(int)WeaponKind.Lockdown,kind=(int)WeaponKind.Lockdown,tick=4,round=1,action=1};
        // An impact 396 ticks old is still inside the 600-tick window for Lockdown.
        lockdown.Receive(new Snapshot{tick=400,round=1,tickRate=60,phase="playing",impacts=[instant]});
        lockdown._time=400; Check(lockdown.Samples(sprite,lockdownWeapon).Single().action==2,"lockdown remains visible after two-second event window");
        lockdown._time=4+(lockdownSprite.Actions[1].Frames.Length-1)*Period(lockdownSprite.Actions[1],60,(int)WeaponKind.Lockdown)+Math.Ceiling(5000.0/lockdownSprite.Actions[2].DurationMs)*Period(lockdownSprite.Actions[2],60,(int)WeaponKind.Lockdown);
        Check(lockdown.Samples(sprite,lockdownWeapon).Single().action==3,"lockdown leaves the five-second loop");
        lockdown._time+=(lockdownSprite.Actions[3].Frames.Length-1)*Period(lockdownSprite.Actions[3],60,(int)WeaponKind.Lockdown);
        Check(!lockdown.Samples(sprite,lockdownWeapon).Any(),"lockdown ends after collapse");

        using var trapSprite=LegacySprite.Load("res://assets/legacy/weapons/snowtrap.ksp")??throw new Exception("Missing trap");
        LegacySprite trapWeapon(int kind)=>kind==(int)WeaponKind.Trap?trapSprite:null;
        var trap=new SnowPresentation(); trap.Receive(new Snapshot{tick=1,round=1,tickRate=60,phase="playing"});
        var triggered=new SnowImpact{id=(int)WeaponKind.Trap,kind=(int)WeaponKind.Trap,owner="owner",tick=4,round=1,action=2};
        trap.Receive(new Snapshot{tick=8,round=1,tickRate=60,phase="playing",impacts=[triggered]});
        double delayed=0;
        for(int action=2;action<5;action++)
        {
            trap._time=4+delayed; var view=trap.Samples(sprite,trapWeapon).Single();
            Check(view.action==action&&view.owner=="owner","trap three-stage timeline/owner");
            // Trap's stage 2 counts its full frame length, and later stages count one frame less.
            delayed += (trapSprite.Actions[action].Frames.Length-(action==2?0:1))*Period(trapSprite.Actions[action],60);
        }
        trap._time=4+delayed; Check(!trap.Samples(sprite,trapWeapon).Any(),"trap burst ends once");
        // A trap ball with zero velocity, born at tick 20, is past its idle stage by tick 590, so
        // it shows action 1.
        trap.Receive(new Snapshot{tick=600,round=1,tickRate=60,phase="playing",snowballs=[new(){id=15,kind=(int)WeaponKind.Trap,bornTick=20,action=1,x=50,y=60}]});
        trap._time=590; var loop=trap.Samples(sprite,trapWeapon).Single();
        Check(loop.action==1&&loop.x==50&&loop.y==60,"buried trap remains stationary and loops");
        GD.Print("PASS snow presentation: 30/60/144 FPS, original speed, 0..12 ms jitter, snapshot ordering, bounded stall, impact endpoint/palette, final hit, dedup, expiry, reconnect, round reset, short flight, five destroy timings, bomb two stages, EMP burst");
    }
}
