/*
 * Maps keyboard keys to inventory slot indices and gives display labels for the four lettered
 * slots.
 */
using Godot;
namespace Fia
{
    public static class InventoryControls
    {
        public static readonly string[] Labels = { "Q", "W", "A", "S" };
        /// <summary>
        /// Shift maps to slot 4, which has no label; unmapped keys return -1.
        /// </summary>
        public static int Slot(Key key) => key switch
        {
            Key.Q => 0,
            Key.W => 1,
            Key.A => 2,
            Key.S => 3,
            Key.Shift => 4,
            _ => -1
        };
    }
}
