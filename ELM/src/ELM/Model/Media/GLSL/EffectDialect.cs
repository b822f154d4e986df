/*
 * Shader dialect choice plus combinable fix flags; All is LodFetch and IntrinsicRenames together.
 */
using System;

namespace ELM.Model.Media.GLSL
{
    internal enum EffectDialect
    {
        Gl,
        D3D
    }

    [Flags]
    internal enum EffectFixes
    {
        None = 0,
        LodFetch = 1,
        IntrinsicRenames = 2,
        All = 3
    }
}
