/*
 * Image whose rendering material is a copy, made lazily on first use, with its stencil comparison
 * set to NotEqual. It therefore draws only where the stencil value does not match, cutting a hole
 * where a mask would normally show content.
 */
using UnityEngine;
using UnityEngine.UI;

public class CutoutMaskUI : Image
{
    private Material _mat;
    public override Material materialForRendering
    {
        get
        {
            if (_mat == null)
            {
                _mat = new Material(base.materialForRendering);
                _mat.SetInt("_StencilComp", (int)UnityEngine.Rendering.CompareFunction.NotEqual);
            }
            return _mat;
        }
    }
}
