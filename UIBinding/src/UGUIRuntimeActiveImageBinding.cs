/*
 * Picks ActivePath or DeactivePath from the bound boolean and loads that sprite through the
 * runtime loader shared with UGUIRuntimeImageBinding. It sizes the image with ActiveScale only in
 * the pixel-perfect case.
 */
using UnityEngine;
using UnityEngine.UI;

public class UGUIRuntimeActiveImageBinding : UGUIActiveImageBinding
{
    protected override void ApplyNewValue(bool newValue)
    {
        if (Image != null)
        {
            var path = newValue ? ActivePath : DeactivePath;
            // Empty paths and an unset loader both leave the current sprite in place.
            if (!string.IsNullOrEmpty(path) && UGUIRuntimeImageBinding.RuntimeSpriteLoader != null)
            {
                var sprite = UGUIRuntimeImageBinding.RuntimeSpriteLoader(path);
                if (sprite != null)
                {
                    Image.sprite = sprite;
                    // No custom-size branch here, so when MakePixelPerfect is off the rect keeps
                    // its size.
                    if (MakePixelPerfect)
                    {
                        if (Image.type == Image.Type.Simple)
                        {
                            UGUIImageBinding.SetNativeSize(Image, ActiveScale);
                        }
                    }
                }
            }
        }
    }
}
