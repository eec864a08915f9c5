using Godot;

namespace Fia {
    /// Drawing layer whose content comes from a callback. <see cref="SetPaint"/> sets the callback,
    /// shows the layer only while one is set, and owns the redraw.
    public partial class FrontDrawLayer : Node2D {
        private System.Action<Node2D> _paint;
        public void SetPaint(System.Action<Node2D> paint) {
            _paint = paint;
            Visible = paint != null;
            // Godot keeps earlier draw output until a redraw is queued, so without this the
            // previous routine's content would stay on screen.
            QueueRedraw();
        }

        public override void _Draw() => _paint?.Invoke(this);
    }
}
