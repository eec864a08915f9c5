/*
 * Predicts the local player's position between authoritative snapshots and reconciles it when one
 * arrives. Predict moves Position at once for each input and queues that input under its sequence
 * number. Receive drops acknowledged inputs, jumps to the snapshot position and replays the
 * remaining allowed inputs. Both methods share the pending queue, the action-press lock and the
 * map state that Reset installs. Step uses grid movement against a copied cell mask when the map
 * has legacy data, and free circle-versus-box movement otherwise. Verify runs simulated-latency
 * and rule checks and throws on the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Fia;

public sealed class LocalMovement
{
    /// <summary>
    /// Unacknowledged inputs, oldest first; Predict caps the queue at 120 and Receive replays it in
    /// order.
    /// </summary>
    private readonly List<Pending> _pending = [];
    private ArenaMap _map = new();
    private Snapshot _state = new();
    private PlayerView? _me;
    /// <summary>
    /// Working copy of the legacy h1 grid with destroyed buildings' cells zeroed; Blocked reads
    /// this copy, never the map's own array.
    /// </summary>
    private int[] _h1 = Array.Empty<int>();
    /// <summary>
    /// Sequence number of an unacknowledged action press, or -1; while it is set, Predict marks
    /// inputs as not allowed, so movement halts until the ack catches up.
    /// </summary>
    private long _actionRequest = -1;
    /// <summary>
    /// Previous fire state, so only a change from false to true counts as a press.
    /// </summary>
    private bool _held;
    public Vector2 Position { get; private set; }
    public bool Moved { get; private set; }
    public int PendingCount => _pending.Count;
    /// <summary>
    /// Jump between the predicted and the reconciled position at the last Receive; zero after
    /// Reset.
    /// </summary>
    public float LastCorrection { get; private set; }

    /// <summary>
    /// Allowed records whether the input moved the prediction, so replays skip the same inputs the
    /// local view skipped.
    /// </summary>
    private record Pending(long Seq, Vector2 Move, float Seconds, bool Allowed);

    public void Reset(ArenaMap map)
    {
        _map = map;
        _state = new Snapshot();
        _me = null;
        _pending.Clear();
        _actionRequest = -1;
        _held = false;
        Moved = false;
        LastCorrection = 0;
    }

    public void Receive(Snapshot state, PlayerView me)
    {
        // Once a player is known, older ticks are ignored; an equal tick is still applied.
        if (_me is not null && state.tick < _state.tick)
            return;
        // A different player id, round or phase starts a new run, which drops queued inputs and
        // the action lock from the old run.
        var newRun = _me is null || _me.id != me.id || state.round != _state.round || state.phase != _state.phase;
        _state = state;
        _me = me;
        if (newRun)
        {
            _pending.Clear();
            _actionRequest = -1;
            _held = false;
        }
        // Inputs up to and including the acked sequence are already in the snapshot position, so
        // only later ones are kept for replay.
        _pending.RemoveAll(p => p.Seq <= me.ack);
        // Releases the action lock once its press is acknowledged; with no lock it stays -1.
        if (me.ack >= _actionRequest)
            _actionRequest = -1;
        var legacy = _map.legacy;
        if (legacy is not null)
        {
            // The mask is cloned fresh on every snapshot, so a cell stays cleared only while
            // snapshots report its building at hp 0.
            _h1 = (int[])legacy.h1.Clone();
            foreach (var wall in state.buildings.Where(b => b.hp == 0))
            {
                var cells = legacy.buildings.FirstOrDefault(b => b.id == wall.id)?.clearCells;
                if (cells is null)
                    continue;
                // A cell is zeroed only on channel h1 and only if it still holds this building's
                // id; otherwise it stays solid.
                foreach (var masked in cells)
                    if (masked.channel == "h1" && _h1[masked.index] == wall.id)
                        _h1[masked.index] = 0;
            }
        }
        var authoritative = new Vector2(me.x, me.y);
        // When movement is impossible, the queue is discarded rather than replayed, so those
        // inputs never apply later.
        if (CanMove)
        {
            foreach (var input in _pending)
                if (input.Allowed)
                    authoritative = Step(authoritative, input.Move, input.Seconds);
        }
        else
            _pending.Clear();
        // Measured before Position is overwritten, so it is the jump the player sees.
        LastCorrection = Position.DistanceTo(authoritative);
        Position = authoritative;
    }

    /// <summary>
    /// The selected character's profile wins, the map-wide gameplay timing is the fallback, and
    /// null selects the non-legacy path.
    /// </summary>
    private HaniTiming? Profile => _map.legacy?.characters.FirstOrDefault(c => c.id == _me?.characterId)?.profile
        ?? _map.legacy?.gameplay;
    private bool CanMove => _me is not null && _state.phase == "playing" && _me.hp > 0 && !_me.frozen && _me.action < 8;

    public void Predict(long seq, Vector2 move, bool fire, float seconds)
    {
        var press = fire && !_held;
        _held = fire;
        // A press locks only while movement is possible, and the lock is tagged with this input's
        // sequence.
        if (press && CanMove)
            _actionRequest = seq;
        // The input carrying the press is itself already disallowed, as is any input once 120 are
        // pending.
        var allowed = CanMove && _actionRequest < 0 && _pending.Count < 120;
        var before = Position;
        // Steps are capped at one 60 Hz tick, so a long frame moves no farther than one tick;
        // negative values become 0.
        seconds = Math.Clamp(seconds, 0, 1.0f / 60);
        // At 120 pending inputs the input is dropped from the queue, so it is neither predicted
        // nor replayed.
        if (_pending.Count < 120) _pending.Add(new Pending(seq, move, seconds, allowed));
        if (allowed) Position = Step(Position, move, seconds);
        // Moved is true only for a shift over 0.01 pixels (squared threshold 0.0001).
        Moved = Position.DistanceSquaredTo(before) > 0.0001f;
    }

    private Vector2 Step(Vector2 p, Vector2 move, float seconds)
    {
        if (move == Vector2.Zero)
            return p;
        var timing = Profile;
        if (timing is not null)
        {
            // Four-way movement: the larger axis wins and a tie goes to vertical, so (0.6, 0.6)
            // becomes (0, 1).
            move = Math.Abs(move.X) > Math.Abs(move.Y)
                ? new Vector2(Math.Sign(move.X), 0)
                : new Vector2(0, Math.Sign(move.Y));
            // Slowed players move 0.7 per tick; otherwise speed is movePerTick plus 0.3 per move
            // level, with level 5 counted as 6. With movePerTick 3, level 2 gives 3.6 and level 5
            // gives 4.8.
            var speed = _me?.slowed == true ? 0.7f : timing.movePerTick + 0.3f * (_me?.moveLevel == 5 ? 6 : _me?.moveLevel ?? 0);
            var next = p + move * speed * 60 * seconds;
            // Any contact rejects the whole step, with no sliding; the collision box comes from
            // action entry 4.
            return Blocked(next, timing.actions[4].collision) ? p : next;
        }
        // 180 pixels per second (3 per 60 Hz tick), with diagonal input limited to length 1.
        move = move.LimitLength(1) * 180 * seconds;
        // X is tried first, then Y from the updated point, so a blocked axis still lets the other
        // slide.
        if (!PrototypeBlocked(new Vector2(p.X + move.X, p.Y))) p.X += move.X;
        if (!PrototypeBlocked(new Vector2(p.X, p.Y + move.Y))) p.Y += move.Y;
        return p;
    }

    /// <summary>
    /// r holds left, top, right and bottom offsets from the truncated position; all edges are
    /// inclusive.
    /// </summary>
    private bool Blocked(Vector2 p, int[] r)
    {
        var legacy = _map.legacy!;
        var left = (int)p.X + r[0]; var top = (int)p.Y + r[1]; var right = (int)p.X + r[2]; var bottom = (int)p.Y + r[3];
        if (left < 0 || top < 0 || right >= _map.width || bottom >= _map.height)
            return true;
        // For x 23.6 with right offset 1, the right edge 24 lands in column 3, row 2, index 19;
        // that cell is set, so the move is refused.
        for (var y = top / legacy.cellHeight; y <= bottom / legacy.cellHeight; y++)
            for (var x = left / legacy.cellWidth; x <= right / legacy.cellWidth; x++)
                if (_h1[y * legacy.columns + x] != 0)
                    return true;
        return false;
    }
    /// <summary>
    /// The player is a circle of radius 14. It is blocked within 14 of a map edge, or when the
    /// nearest point of any wall box is closer than 14 (196 squared).
    /// </summary>
    private bool PrototypeBlocked(Vector2 p) =>
        p.X < 14 || p.Y < 14 || p.X > _map.width - 14 || p.Y > _map.height - 14 ||
        _map.walls.Any(b => p.DistanceSquaredTo(new Vector2(Math.Clamp(p.X, b.x, b.x + b.w), Math.Clamp(p.Y, b.y, b.y + b.h))) < 196);

    public static void Verify()
    {
        void Check(bool ok, string message)
        {
            if (!ok) throw new InvalidOperationException(message);
        }
        foreach (var rtt in new[] { 0, 50, 100, 200 })
        {
            var openMap = new ArenaMap { walls = [] };
            var sut = new LocalMovement();
            sut.Reset(openMap);
            var inbox = new Queue<(int due, Snapshot state)>();
            var truth = new Vector2(100, 200);
            // One-way delay in 16 ms ticks with integer division: RTT 0, 50, 100 and 200 give 0,
            // 1, 3 and 6 ticks.
            var halfRtt = rtt / 2 / 16;
            var serverAcks = new Queue<(int due, long seq, Vector2 move)>();
            long serverAck = -1;
            var serverMove = Vector2.Zero;
            var stoppedPosition = Vector2.Zero;
            for (var i = 0; i < 180; i++)
            {
                // The simulated server applies each input when its delivery tick arrives and keeps
                // the last delivered move.
                while (serverAcks.Count > 0 && serverAcks.Peek().due <= i)
                {
                    var delivered = serverAcks.Dequeue();
                    serverAck = delivered.seq;
                    serverMove = delivered.move;
                }
                // 3 pixels per tick matches the prototype's 180 per second at 1/60 s, so truth and
                // prediction can agree.
                truth += serverMove * 3;
                // Snapshots go out every fourth tick and arrive halfRtt ticks later.
                if (i % 4 == 0)
                    inbox.Enqueue((i + halfRtt, new Snapshot
                    {
                        tick = i,
                        round = 1,
                        phase = "playing",
                        players = [new PlayerView { id = "p", x = truth.X, y = truth.Y, hp = 3, ack = serverAck }]
                    }));
                while (inbox.Count > 0 && inbox.Peek().due <= i)
                {
                    var next = inbox.Dequeue().state;
                    sut.Receive(next, next.players[0]);
                }
                var move = i is >= 20 and < 60 ? Vector2.Right : Vector2.Zero;
                var before = sut.Position;
                sut.Predict(i, move, false, 1.0f / 60);
                if (i == 20) Check(sut.Position.X > before.X, "Local movement waited for the network");
                if (i >= 60) Check(sut.Position == before, "Released movement continued locally");
                serverAcks.Enqueue((i + halfRtt, i, move));
                stoppedPosition = sut.Position;
            }
            // After the release, and with every input acked, the prediction must be within 0.01 of
            // truth.
            Check(stoppedPosition.DistanceTo(truth) < 0.01f, $"Stopped position did not converge at RTT {rtt}");
        }
        var map = new ArenaMap { walls = [new Box { x = 150, y = 100, w = 40, h = 200 }] };
        var movement = new LocalMovement();
        movement.Reset(map);
        var state = new Snapshot { phase = "playing", round = 1, players = [new PlayerView { id = "p", x = 130, y = 200, hp = 3, ack = -1 }] };
        movement.Receive(state, state.players[0]);
        for (var i = 0; i < 10; i++) movement.Predict(i, Vector2.Right, false, 1.0f / 60);
        // The wall starts at x 150 and the radius is 14, so x can reach at most 136.
        Check(movement.Position.X <= 136, "Prediction crossed a wall");
        state.players[0].hp = 0;
        state.players[0].ack = 9;
        // Ack 9 covers all ten moves, and hp 0 makes movement impossible.
        movement.Receive(state, state.players[0]);
        var deadPosition = movement.Position;
        movement.Predict(10, Vector2.Left, false, 1.0f / 60);
        Check(movement.Position == deadPosition, "Dead actor moved");
        state = new Snapshot { phase = "playing", round = 2, players = [new PlayerView { id = "p", x = 100, y = 200, hp = 3, ack = 10 }] };
        movement.Receive(state, state.players[0]);
        Check(movement.Position.X == 100 && movement.PendingCount == 0, "Round retained pending movement");
        movement.Predict(11, Vector2.Right, true, 1.0f / 60);
        // The input carrying the press is itself disallowed, so x stays at 100.
        Check(movement.Position.X == 100, "Action press did not stop prediction");
        // An 8 by 8 grid of 8-pixel cells; building 1 masks only cell 19, so cell 20 stays solid.
        var legacy = new LegacyMapData { columns = 8, rows = 8, cellWidth = 8, cellHeight = 8, h1 = new int[64],
            gameplay = new HaniTiming { movePerTick = 3, actions = [.. Enumerable.Range(0, 5).Select(_ => new TimedAction { collision = [-1, -1, 1, 0] })] },
            buildings = [new LegacyBuilding { id = 1, clearCells = [new ClearCell { index = 19, channel = "h1" }] }] };
        legacy.h1[19] = 1; legacy.h1[20] = 1;
        movement.Reset(new ArenaMap { width = 64, height = 64, legacy = legacy });
        var legacyPlayer = new PlayerView { id = "p", x = 20, y = 20, hp = 5, action = 4, moveLevel = 2, ack = -1 };
        movement.Receive(new Snapshot { tick = 1, round = 1, phase = "playing" }, legacyPlayer);
        movement.Predict(1, Vector2.Right, false, 1.0f / 60);
        Check(movement.Position.X == 20, "Legacy inclusive wall boundary was crossed");
        legacyPlayer.ack = 1;
        movement.Receive(new Snapshot { tick = 2, round = 1, phase = "playing", buildings = [new BuildingView { id = 1, hp = 0 }] }, legacyPlayer);
        movement.Predict(2, Vector2.Right, false, 1.0f / 60);
        Check(Math.Abs(movement.Position.X - 23.6f) < 0.001f, "Destroyed mask or movement upgrade not predicted");
        for (var i = 3; i < 10; i++) movement.Predict(i, Vector2.Right, false, 1.0f / 60);
        // Cell 20 starts at x 32, which the right edge reaches once x is 31, so the player must
        // stop short of 31.
        Check(movement.Position.X < 31, "Destruction cleared an unmasked cell");
        Array.Clear(legacy.h1);
        legacy.characters = [new CharacterDefinition { id = 2, profile = new HaniTiming { movePerTick = 3,
            actions = [.. Enumerable.Range(0, 5).Select(_ => new TimedAction { collision = [-30, -1, 1, 0] })] } }];
        legacyPlayer.characterId = 2; legacyPlayer.moveLevel = 5; legacyPlayer.x = 20; legacyPlayer.y = 20; legacyPlayer.ack = -1;
        movement.Reset(new ArenaMap { width = 64, height = 64, legacy = legacy });
        movement.Receive(new Snapshot { tick = 1, round = 1, phase = "playing" }, legacyPlayer);
        movement.Predict(1, Vector2.Right, false, 1.0f / 60);
        // A left offset of -30 from x 20 leaves the map, which can only happen if the character
        // profile replaced the map gameplay timing.
        Check(movement.Position.X == 20, "Selected character collision was ignored");
        legacy.characters[0].profile.actions[4].collision = [-1, -1, 1, 0];
        movement.Reset(new ArenaMap { width = 64, height = 64, legacy = legacy });
        movement.Receive(new Snapshot { tick = 1, round = 1, phase = "playing" }, legacyPlayer);
        movement.Predict(1, Vector2.Right, false, 1.0f / 60);
        Check(Math.Abs(movement.Position.X - 24.8f) < 0.001f, "Full-up movement was not predicted at 4.8 px");
        legacyPlayer.ack = 1;
        legacyPlayer.frozen = true;
        movement.Receive(new Snapshot { tick = 2, round = 1, phase = "playing" }, legacyPlayer);
        var frozen = movement.Position;
        movement.Predict(2, Vector2.Right, false, 1.0f / 60);
        // The frozen Receive clears the queue, leaving only this one disallowed input.
        Check(movement.Position == frozen && movement.PendingCount <= 1, "Frozen player predicted movement");
        legacyPlayer.frozen = false; legacyPlayer.slowed = true; legacyPlayer.ack = 2; legacyPlayer.x = 20;
        movement.Receive(new Snapshot { tick = 3, round = 1, phase = "playing" }, legacyPlayer);
        movement.Predict(3, Vector2.Right, false, 1.0f / 60);
        // Slowed speed 0.7 replaces the upgraded 4.8, giving 20.7.
        Check(Math.Abs(movement.Position.X - 20.7f) < 0.001f, "Lockdown speed was not predicted");
        legacyPlayer.slowed = false; legacyPlayer.ack = 3; legacyPlayer.x = 20;
        movement.Receive(new Snapshot { tick = 4, round = 1, phase = "playing" }, legacyPlayer);
        movement.Predict(4, Vector2.Right, false, 1.0f / 60);
        Check(Math.Abs(movement.Position.X - 24.8f) < 0.001f, "Released lockdown did not restore upgrade speed");
        GD.Print("PASS: prediction starts/stops immediately; RTT 0/50/100/200 convergence, walls, death, action lock, selected character, full-up speed freeze/lockdown and round reset");
    }
}
