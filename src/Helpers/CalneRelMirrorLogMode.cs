/*
 * Declares two modes, Simple and Debug, with no behaviour attached.
 */
namespace evvoVel.Helpers;

public enum CalneRelMirrorLogMode
{
    Simple,
    Debug
}
