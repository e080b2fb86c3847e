// Stand-in for UnityEngine.Rendering: the enums the mod hands to meshes and materials. Nothing is
// rendered, so they are plain values.
namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public enum CompareFunction
    {
        NotEqual = 6,
        Always = 8,
    }

    public enum StencilOp
    {
        Keep = 0,
        Replace = 2,
    }
}
