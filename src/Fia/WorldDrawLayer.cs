/*
 * Draws the world through a paint callback that can queue refraction snow, copying the back buffer
 * only when snow was queued, with a front layer drawn above.
 */
using Godot;
using System;

namespace Fia;

public partial class WorldDrawLayer:Node2D
{
	readonly BackBufferCopy _copy=new();
	readonly FrontDrawLayer _front=new();
	readonly RefractionSnow _refraction=new();
	Action<Node2D,RefractionSnow> _paint;
	public void Front(Action<Node2D> paint)=>_front.SetPaint(paint);
	public override void _Ready(){AddChild(_copy);AddChild(_refraction);AddChild(_front);}
	public void SetPaint(Action<Node2D,RefractionSnow> paint){_paint=paint;Visible=paint!=null;QueueRedraw();}
	public override void _Draw(){
		// Front paint is cleared first, so it must be set again within each paint callback.
		_front.SetPaint(null);
		_refraction.Clear();
		_paint?.Invoke(this,_refraction);
		_copy.CopyMode=_refraction.Count>0?BackBufferCopy.CopyModeEnum.Viewport:BackBufferCopy.CopyModeEnum.Disabled;
	}
}
