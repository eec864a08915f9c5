/*
 * Hands out each sound event once, in id order: _last holds the highest id seen, the first read
 * after Reset only primes it, and stale, other-round or other players' local sounds are filtered
 * out.
 */
using System.Linq;
namespace Fia;
public sealed class SoundCursor
{
    long _last; int _tick=-1, _round=-1;
    public void Reset() { _last=0; _tick=-1; _round=-1; }
    public SoundEvent[] Read(Snapshot s,string me)
    {
        if(s.tick<_tick||s.round<_round) return[];
        bool first=_tick<0; _tick=s.tick; _round=s.round;
        var ordered=s.sounds.Where(e=>e.id>_last&&e.tick<=s.tick).OrderBy(e=>e.id).DistinctBy(e=>e.id).ToArray();
        if(ordered.Length>0) _last=ordered[^1].id;
        return first?[]:ordered.Where(e=>e.round==s.round&&s.tick-e.tick<=120&&(!e.localOnly||e.playerId==me)).ToArray();
    }
}
