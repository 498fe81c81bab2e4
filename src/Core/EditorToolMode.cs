/*
 * Defines the five editor tool modes: select/move, two placement modes, two paint modes.
 */
namespace RTEditor.Core;

public enum EditorToolMode
{
    SelectMoveEntity,
    PlaceEnemy,
    PlaceObject,
    PaintMetatile,
    PaintChunk
}
