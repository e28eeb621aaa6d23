/*
 * Stand-in for Unity, the engine RimWorld runs on, written for this project: only the texture type
 * that the mod's gizmo names.
 */
namespace UnityEngine
{
    public class Texture2D
    {
    }
}
