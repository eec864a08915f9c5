// Stand-in for the game's server (not the real one): maps, matchmaking, lobby rules, movement and the round clock.
// It has no item, combat or training-scoring rules: fire and useItem change nothing.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>A refused request: the HTTP status and the text sent back as {error}.</summary>
sealed class Refused(int status, string message) : Exception(message)
{
    public int Status => status;
}

static class Read
{
    public static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    public static int? Int(JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
    public static long? Long(JsonNode? n) => n is JsonValue v && v.TryGetValue<long>(out var i) ? i : null;
    public static float Float(JsonNode? n) => n is JsonValue v && v.TryGetValue<float>(out var f) && float.IsFinite(f) ? f : 0;
    public static bool? Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
    public static string Id() => Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
}

/// <summary>Movement numbers of a character profile or of the map's gameplay timing (as LocalMovement reads them).</summary>
sealed record Timing(float MovePerTick, int[] Box);

/// <summary>One assets/legacy/*/map.json: {revision, map}, read for the fields the rules need.</summary>
sealed class GameMap
{
    public required string Key, Name, Theme;
    public required int Capacity;
    public required JsonObject Node;   // the map object with its revision, as the welcome sends it
    public required float Width, Height;
    public required (float X, float Y)[] Spawns;
    public required int Columns, CellWidth, CellHeight;
    public required int[] H1;
    public required Timing? Gameplay;
    public required Dictionary<int, (Timing? Timing, int MoveLevel)> Roster;
    public required object[] Buildings;

    public object Summary => new { key = Key, name = Name, theme = Theme, capacity = Capacity };

    static Timing? TimingOf(JsonNode? n) => n?["actions"]?[4]?["collision"] is JsonArray box
        ? new Timing(n["movePerTick"] is { } m ? Read.Float(m) : 3f, box.Select(Read.Int).Select(i => i ?? 0).ToArray()) : null;

    public static GameMap Load(string file)
    {
        var root = JsonNode.Parse(File.ReadAllText(file))!;
        var map = root["map"]!.AsObject();
        map["revision"] = Read.Str(root["revision"]) ?? "";
        var legacy = map["legacy"];
        var key = Read.Str(map["id"]) ?? Path.GetFileName(Path.GetDirectoryName(file))!;
        var spawns = (map["spawns"]?.AsArray() ?? []).Select(s => (Read.Float(s?["x"]), Read.Float(s?["y"]))).ToArray();
        return new GameMap
        {
            Key = key,
            Name = Read.Str(map["name"]) ?? key,
            Theme = Read.Str(map["theme"]) ?? "Other",
            Capacity = Math.Min(Read.Int(map["capacity"]) ?? 8, Math.Min(8, spawns.Length)),
            Node = map,
            Width = map["width"] is { } w ? Read.Float(w) : 960,
            Height = map["height"] is { } h ? Read.Float(h) : 576,
            Spawns = spawns,
            Columns = Read.Int(legacy?["columns"]) ?? 0,
            CellWidth = Read.Int(legacy?["cellWidth"]) ?? 8,
            CellHeight = Read.Int(legacy?["cellHeight"]) ?? 8,
            H1 = (legacy?["h1"]?.AsArray() ?? []).Select(c => Read.Int(c) ?? 0).ToArray(),
            Gameplay = TimingOf(legacy?["gameplay"]),
            Roster = (legacy?["characters"]?.AsArray() ?? []).ToDictionary(c => Read.Int(c?["id"]) ?? 0,
                c => (TimingOf(c?["profile"]), Read.Int(c?["levels"]?["move"]?["initial"]) ?? 0)),
            Buildings = (legacy?["buildings"]?.AsArray() ?? []).Select(b => (object)new
                { id = Read.Int(b?["id"]) ?? 0, tile = Read.Int(b?["tile"]) ?? 0, hp = Read.Int(b?["hp"]) ?? 0 }).ToArray(),
        };
    }

    public Timing? TimingFor(int character) =>
        Roster.TryGetValue(character, out var c) && c.Timing != null ? c.Timing : Gameplay;

    // LocalMovement.Blocked: the box's inclusive pixel edges from the truncated position, the map's edges, then every h1 cell it covers.
    public bool Blocked(float x, float y, int[] box)
    {
        int left = (int)x + box[0], top = (int)y + box[1], right = (int)x + box[2], bottom = (int)y + box[3];
        if (left < 0 || top < 0 || right >= Width || bottom >= Height) return true;
        for (var cy = top / CellHeight; cy <= bottom / CellHeight; cy++)
            for (var cx = left / CellWidth; cx <= right / CellWidth; cx++)
                if (cy * Columns + cx >= H1.Length || H1[cy * Columns + cx] != 0) return true;
        return false;
    }
}

sealed class Player
{
    public required string Id, Name;
    public Link? Link;   // null for an AI seat
    public bool Ai, Ready, Welcomed;
    public string Difficulty = "normal";
    public int CharacterId, Slot, Team, MoveLevel, Hp, Action = 1;   // actions 0-3 stand, 4-7 walk, facing up/down/left/right
    public float X, Y, AimX, AimY = 1;
    public long Ack;
}

/// <summary>The room registry and matchmaking.</summary>
sealed class Lobby(List<GameMap> maps, int roundSeconds, Accounts accounts)
{
    public readonly List<GameMap> Maps = maps;
    public readonly int RoundSeconds = roundSeconds;
    public readonly ConcurrentDictionary<string, Room> Rooms = new();
    static readonly string[] Courses = ["tutorial", "angle", "timing", "dodge"];

    public object Listing() => new
    {
        version = 21,
        rooms = Rooms.Values.Where(r => !r.Training).Select(r => r.Summary()).ToArray(),
        maps = Maps.Select(m => m.Summary).ToArray()
    };

    /// <summary>Finds or makes the room and reserves a seat in it for the WebSocket; throws Refused with the reason otherwise.</summary>
    public (string RoomId, string SessionId) Matchmake(string method, string target, JsonObject options)
    {
        if (Read.Int(options["version"]) != 21) throw new Refused(400, "Server version is 21. Restart server and client.");
        var token = Read.Str(options["token"]) ?? "";
        var account = token.Length == 0 ? null : accounts.NameOf(token) ?? throw new Refused(401, "Login expired. Sign in again.");
        var given = Read.Str(options["name"])?.Trim() ?? "";
        var name = account ?? (given.Length > 0 ? given[..Math.Min(20, given.Length)] : "Player");
        var room = (method, target) switch
        {
            ("create", "snow_arena") => Arena(options),
            ("joinOrCreate", "snow_arena") => Rooms.Values.FirstOrDefault(r => r.Open) ?? Arena(options),
            ("create", "snow_training") => Training(options),
            ("joinById", _) => Rooms.TryGetValue(target, out var found) ? found : throw new Refused(404, "That room no longer exists."),
            _ => throw new Refused(404, $"No room type {target} for {method}.")
        };
        var session = room.Reserve(name);
        Rooms.TryAdd(room.Id, room);   // a new room is listed once it holds a seat, so the clock cannot drop it first
        return (room.Id, session);
    }

    Room Arena(JsonObject options)
    {
        var key = Read.Str(options["mapKey"]) ?? "";
        var map = key.Length == 0 ? Maps.FirstOrDefault(m => m.Theme != "Training") ?? Maps[0]
            : Maps.FirstOrDefault(m => m.Key == key) ?? throw new Refused(400, $"Unknown map {key}.");
        return new Room(this, Read.Str(options["title"])?.Trim() is { Length: > 0 } t ? t[..Math.Min(40, t.Length)] : "Snow room", map);
    }

    Room Training(JsonObject options)
    {
        var course = Read.Str(options["course"]) ?? "";
        if (!Courses.Contains(course)) throw new Refused(400, $"Unknown training course {course}.");
        var room = new Room(this, course, Maps.FirstOrDefault(m => m.Theme == "Training") ?? Maps[0]) { Course = course };
        room.Stage = Math.Clamp(Read.Int(options["stage"]) ?? 0, 0, room.LastStage);
        return room;
    }

    /// <summary>Advances every room by one tick and drops the rooms nobody is in any more.</summary>
    public void Tick()
    {
        foreach (var room in Rooms.Values)
            if (!room.Step()) Rooms.TryRemove(room.Id, out _);
    }
}

/// <summary>One room. All state changes hold the room's lock; refused commands answer the sender with a notice.</summary>
sealed class Room(Lobby lobby, string title, GameMap map)
{
    const int TickRate = 60, MaxHp = 3, NoLimit = int.MaxValue, ResultSeconds = 15;
    const float Seconds = 1f / 60;   // one input is one 60 Hz step, as LocalMovement predicts it
    public readonly string Id = Read.Id();
    public string? Course;           // set for a training room
    public int Stage;
    public bool Training => Course != null;
    public int LastStage => Course == "tutorial" ? 5 : 10;
    GameMap _map = map;
    string _phase = "waiting", _hostId = "", _status = "briefing";
    string? _randomTheme;
    bool _random;
    int _tick, _round, _remaining, _resultTicks, _aiCount;
    object? _result;
    readonly List<Player> _players = [];
    readonly Dictionary<string, (string Name, long Tick)> _reserved = [];

    int Seated => _players.Count + _reserved.Count;
    public bool Open { get { lock (this) return !Training && _phase == "waiting" && Seated < _map.Capacity; } }

    public object Summary()
    {
        lock (this)
            return new { id = Id, title, clients = _players.Count, capacity = _map.Capacity, mapKey = _map.Key, mapName = _map.Name, phase = _phase };
    }

    public string Reserve(string name)
    {
        lock (this)
        {
            if (Training && Seated > 0) throw new Refused(409, "Training rooms are for one player.");
            if (_phase != "waiting") throw new Refused(409, "The match has already started.");
            if (Seated >= _map.Capacity) throw new Refused(409, "The room is full.");
            var session = Read.Id();
            _reserved[session] = (name, _tick);
            return session;
        }
    }

    /// <summary>Seats the reserved session on its WebSocket; null when there is no such reservation or the match began.</summary>
    public Player? Join(string session, Link link)
    {
        lock (this)
        {
            if (!_reserved.Remove(session, out var seat) || _phase != "waiting") return null;
            var player = new Player { Id = session, Name = seat.Name, Link = link };
            Seat(player, true);
            _players.Add(player);
            if (_hostId.Length == 0) _hostId = player.Id;
            return player;
        }
    }

    public void Leave(Player player)
    {
        lock (this)
        {
            _players.Remove(player);
            if (player.Id == _hostId) _hostId = _players.Where(p => !p.Ai).OrderBy(p => p.Slot).FirstOrDefault()?.Id ?? "";
        }
    }

    public void Message(Player p, string type, JsonNode? data)
    {
        lock (this)
        {
            string? refusal;
            try
            {
                refusal = type switch
                {
                    "ready" => Welcome(p),
                    "input" => Input(p, data),
                    "prepare" => Prepare(p, Read.Bool(data)),
                    "character" => Character(p, Read.Int(data)),
                    "team" => Team(p, Read.Int(data)),
                    "ai" => Ai(p, data),
                    "map" => ChangeMap(p, Read.Str(data)),
                    "randomMap" => RandomMap(p, Read.Str(data?["theme"])),
                    "start" => Start(p),
                    "back" => _phase != "finished" || Training ? "The round has not finished." : Reset(),
                    "training" => TrainingCommand(Read.Str(data)),
                    _ => null   // useItem and anything else change nothing
                };
            }
            catch (InvalidOperationException) { refusal = $"Malformed {type} message."; }
            if (refusal != null) p.Link?.Send("notice", refusal);
        }
    }

    /// <summary>Runs one 60 Hz tick; sends a snapshot every 4 ticks. False once no one is in the room or on the way.</summary>
    public bool Step()
    {
        lock (this)
        {
            _tick++;
            foreach (var stale in _reserved.Where(r => _tick - r.Value.Tick > 10 * TickRate).Select(r => r.Key).ToList())
                _reserved.Remove(stale);
            if (_phase == "playing" && !Training && --_remaining <= 0) Finish();
            else if (_phase == "finished" && --_resultTicks <= 0) Reset();
            if (_tick % 4 == 0)
            {
                var snapshot = JsonSerializer.Serialize(Snapshot());
                foreach (var p in _players.Where(p => p.Welcomed)) p.Link!.SendJson("snapshot", snapshot);
            }
            return _reserved.Count > 0 || _players.Any(p => !p.Ai);
        }
    }

    object Snapshot() => new
    {
        phase = _phase, version = 21, tick = _tick, round = _round, remainingTicks = _remaining,
        winnerTeam = -1, winner = "", reason = _phase == "finished" ? "time-limit" : "",
        players = _players.Select(p => new
        {
            id = p.Id, name = p.Name, ai = p.Ai, aiDifficulty = p.Difficulty, characterId = p.CharacterId, slot = p.Slot,
            team = p.Team, moveLevel = p.MoveLevel, x = p.X, y = p.Y, hp = p.Hp, maxHp = MaxHp, aimX = p.AimX, aimY = p.AimY, ack = p.Ack, action = p.Action
        }).ToArray(),
        buildings = _map.Buildings, tickRate = TickRate, maxHp = MaxHp, result = _result, resultRemainingTicks = _resultTicks,
        training = Training ? new
        {
            stage = Stage, course = Course, title = $"{Course} · stage {Stage + 1}",
            instruction = "Press Start and practise freely. This stand-in server keeps no training score.",
            score = 0, goal = 0, status = _status, autoAmmo = Course != "tutorial"
        } : null,
        room = new
        {
            title, hostId = _hostId, capacity = _map.Capacity, mapKey = _map.Key,
            ready = _players.Where(p => p.Ready).Select(p => p.Id).ToArray(), randomMap = _random ? new { theme = _randomTheme } : null
        }
    };

    string? Welcome(Player p)
    {
        p.Welcomed = true;
        var map = _map.Node.DeepClone();
        p.Link!.SendJson("welcome", new JsonObject
        {
            ["version"] = 21, ["maps"] = JsonSerializer.SerializeToNode(lobby.Maps.Select(m => m.Summary).ToArray()),
            ["playerId"] = p.Id, ["roomId"] = Id, ["map"] = map
        }.ToJsonString());
        return null;
    }

    // A joining player takes the lowest free slot, the team of that slot and the slot's roster character; after a map
    // change a slot past the new capacity moves to a free one and a character off the new roster is replaced.
    void Seat(Player p, bool joining)
    {
        if (joining || p.Slot >= _map.Capacity)
            p.Slot = Enumerable.Range(0, _map.Capacity).First(s => !_players.Any(o => o != p && o.Slot == s));
        if (joining) (p.Team, p.CharacterId) = (p.Slot, -1);
        if (!_map.Roster.ContainsKey(p.CharacterId))
            p.CharacterId = _map.Roster.Keys.Order().ElementAtOrDefault(p.Slot % Math.Max(1, _map.Roster.Count));
        p.MoveLevel = _map.Roster.GetValueOrDefault(p.CharacterId).MoveLevel;
        Spawn(p);
    }

    void Spawn(Player p)
    {
        (p.X, p.Y) = _map.Spawns[p.Slot];
        (p.Hp, p.Action) = (MaxHp, 1);
        (p.AimX, p.AimY) = (0, 1);
    }

    string? Input(Player p, JsonNode? data)
    {
        if (Read.Long(data?["seq"]) is not { } seq) return null;
        p.Ack = seq;
        (p.AimX, p.AimY) = (Read.Float(data!["aimX"]), Read.Float(data["aimY"]));
        float x = Read.Float(data["x"]), y = Read.Float(data["y"]);
        var timing = _map.TimingFor(p.CharacterId);
        if (_phase == "playing" && x == 0 && y == 0) p.Action %= 4;
        if (_phase != "playing" || p.Hp <= 0 || timing == null || (x == 0 && y == 0)) return null;
        // Four directions: the dominant axis wins and an exact diagonal goes to Y; the whole step is refused when blocked.
        (float dx, float dy) = Math.Abs(x) > Math.Abs(y) ? (Math.Sign(x), 0) : (0, Math.Sign(y));
        p.Action = 4 + (dx < 0 ? 2 : dx > 0 ? 3 : dy < 0 ? 0 : 1);
        var speed = timing.MovePerTick + 0.3f * (p.MoveLevel == 5 ? 6 : p.MoveLevel);
        float nx = p.X + dx * speed * 60 * Seconds, ny = p.Y + dy * speed * 60 * Seconds;
        if (!_map.Blocked(nx, ny, timing.Box)) (p.X, p.Y) = (nx, ny);
        return null;
    }

    string? Check(Player p, bool hostOnly) =>
        Training ? "Not available in training." :
        _phase != "waiting" ? "Only possible in the waiting room." :
        hostOnly && p.Id != _hostId ? "Only the host can do that." : null;

    string? Prepare(Player p, bool? ready)
    {
        if (Check(p, false) is { } refusal) return refusal;
        if (ready == null) return "Ready needs true or false.";
        p.Ready = ready.Value;
        return null;
    }

    string? Character(Player p, int? id)
    {
        if (Check(p, false) is { } refusal) return refusal;
        if (id == null || !_map.Roster.ContainsKey(id.Value)) return "That character is not on this map's roster.";
        p.CharacterId = id.Value;
        p.MoveLevel = _map.Roster[id.Value].MoveLevel;
        return null;
    }

    string? Team(Player p, int? team)
    {
        if (Check(p, false) is { } refusal) return refusal;
        if (team is not (>= 0 and <= 7)) return "Teams are 1 to 8.";
        p.Team = team.Value;
        return null;
    }

    string? Ai(Player host, JsonNode? data)
    {
        if (Check(host, true) is { } refusal) return refusal;
        var action = Read.Str(data?["action"]);
        var seat = _players.FirstOrDefault(p => p.Ai && p.Id == Read.Str(data?["id"]));
        if (action == "remove")
        {
            if (seat == null) return "No such AI seat.";
            _players.Remove(seat);
            return null;
        }
        if (action is not ("add" or "update")) return "Unknown AI action.";
        if (action == "update" && seat == null) return "No such AI seat.";
        if (action == "add" && Seated >= _map.Capacity) return "The room is full.";
        var character = Read.Int(data?["characterId"]) ?? -1;
        var team = Read.Int(data?["team"]) ?? -1;
        var difficulty = Read.Str(data?["difficulty"]) ?? "normal";
        if (!_map.Roster.ContainsKey(character)) return "That character is not on this map's roster.";
        if (team is < 0 or > 7) return "Teams are 1 to 8.";
        if (difficulty is not ("easy" or "normal" or "hard")) return "Difficulty is easy, normal or hard.";
        if (seat == null)
        {
            seat = new Player { Id = $"ai:{++_aiCount}", Name = $"AI {_aiCount}", Ai = true, Ready = true };
            Seat(seat, true);
            _players.Add(seat);
        }
        (seat.CharacterId, seat.Team, seat.Difficulty) = (character, team, difficulty);
        seat.MoveLevel = _map.Roster[character].MoveLevel;
        return null;
    }

    string? ChangeMap(Player p, string? key)
    {
        if (Check(p, true) is { } refusal) return refusal;
        var map = lobby.Maps.FirstOrDefault(m => m.Key == key);
        if (map == null) return "Unknown map.";
        if (map.Capacity < Seated) return "That map cannot seat everyone in the room.";
        return Use(map, false, null);
    }

    string? RandomMap(Player p, string? theme)
    {
        if (Check(p, true) is { } refusal) return refusal;
        var choices = lobby.Maps.Where(m => (theme == null || m.Theme == theme) && m.Capacity >= Seated).ToArray();
        if (choices.Length == 0) return "No map of that theme seats everyone in the room.";
        return Use(choices[Random.Shared.Next(choices.Length)], true, theme);
    }

    // A new map reseats everyone on it and welcomes everyone again; readiness stays.
    string? Use(GameMap map, bool random, string? theme)
    {
        (_map, _random, _randomTheme) = (map, random, theme);
        foreach (var p in _players) Seat(p, false);
        foreach (var p in _players.Where(p => p.Welcomed)) Welcome(p);
        return null;
    }

    string? Start(Player p)
    {
        if (Check(p, true) is { } refusal) return refusal;
        if (_players.Count < 2) return "At least two players are needed.";
        if (_players.Any(o => !o.Ready)) return "Everyone must be ready.";
        if (_players.Select(o => o.Team).Distinct().Count() < 2) return "Players must be on at least two teams.";
        _round++;
        _phase = "playing";
        _remaining = lobby.RoundSeconds * TickRate;
        foreach (var o in _players) Spawn(o);
        return null;
    }

    // The round clock ran out: a draw for everyone.
    void Finish()
    {
        _phase = "finished";
        _resultTicks = ResultSeconds * TickRate;
        _result = new
        {
            round = _round, winnerTeam = -1, reason = "time-limit", finishedTick = _tick,
            rows = _players.OrderBy(p => p.Slot).Select(p => new
                { id = p.Id, name = p.Name, slot = p.Slot, team = p.Team, characterId = p.CharacterId, ai = p.Ai, rank = 1, outcome = "draw" }).ToArray()
        };
    }

    // Back to the waiting room: result cleared, players at their spawns, humans not ready.
    string? Reset()
    {
        (_phase, _result, _remaining, _resultTicks) = ("waiting", null, 0, 0);
        foreach (var p in _players) { Spawn(p); p.Ready = p.Ai; }
        return null;
    }

    string? TrainingCommand(string? action)
    {
        if (!Training) return "Not a training room.";
        switch (action)
        {
            case "start" when _status == "briefing":
                (_status, _phase, _remaining) = ("active", "playing", NoLimit);
                _round++;
                break;
            case "retry":
                (_status, _phase, _remaining) = ("briefing", "waiting", 0);
                break;
            case "next" when _status == "passed" && Stage < LastStage:
                (_status, _phase, _remaining) = ("briefing", "waiting", 0);
                Stage++;
                break;
            case "start" or "next":
                return action == "start" ? "Training has already started." : "Pass this stage first.";
            default:
                return "Unknown training command.";
        }
        foreach (var p in _players) Spawn(p);
        return null;
    }
}
