/*
 * Three enums whose members number from zero in declared order, so each defaults to its first.
 */
namespace ScreenInk
{
    enum Mode { Draw, Interact, Hide }
    enum Tool { pen, marker, arrow, rectangle, oval, text, image, move, eraser }
    enum Effect { Off, Spotlight, Lens }
}
