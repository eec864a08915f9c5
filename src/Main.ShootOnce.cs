using System.Linq;
using System.Threading.Tasks;
using Godot;
using Fia;

public partial class Main:Node2D{
/// <summary>Aims, fires after the windup, waits for the local shoot sound, then releases.</summary>
async Task ShootOnce(){
// Highest existing local shoot sound id, or -1 if none, so the later wait only matches a sound
// created by this shot.
long before=_state.sounds.Where(s=>s.playerId==_playerId&&s.kind=="shoot").Select(static s=>s.id).DefaultIfEmpty(-1).Max();
await _network.Input(_sequence++,0,0,1,0,false);
// Waits until action drops below 8 before sending fire.
await Wait(()=>_state.players.Single(p=>p.id==_playerId).action<8);
await _network.Input(_sequence++,0,0,1,0,true);
await Wait(()=>_state.sounds.Any(s=>s.playerId==_playerId&&s.kind=="shoot"&&s.id>before));
await WaitFrames(3);
await _network.Input(_sequence++,0,0,1,0,false);
}

/// <summary>Whether the view belongs to the local player.</summary>
bool IsLocal(PlayerView p)=>p.id==_playerId;
}
