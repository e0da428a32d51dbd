/*
 * Three ways a game's screen orientation can be chosen.
 */
namespace BranoNex;

public enum GameOrientationMode
{
    Automatic,
    Portrait,
    Landscape,
}
