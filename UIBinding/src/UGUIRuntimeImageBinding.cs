/*
 * Shows a sprite obtained from the bound string through the static RuntimeSpriteLoader. It reuses
 * the base image binding's sizing: native size for Simple images when MakePixelPerfect is set,
 * otherwise CustomSize times Scale when UseCustomSize is set.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UGUIRuntimeImageBinding : UGUIImageBinding
{
    /// <summary>
    /// Static, so one loader serves every instance, and UGUIRuntimeActiveImageBinding also reads
    /// it. Until it is assigned, every value is ignored.
    /// </summary>
    public static Func<string, Sprite> RuntimeSpriteLoader;

    protected override void ApplyNewValue(string newValue)
    {
        if (Image != null)
        {
            if (!string.IsNullOrEmpty(newValue) && RuntimeSpriteLoader != null)
            {
                // A null result keeps the previous sprite and leaves the size unchanged.
                Sprite sprite = RuntimeSpriteLoader(newValue);
                if (sprite != null)
                {
                    Image.sprite = sprite;
                    if (MakePixelPerfect)
                    {
                        if (Image.type == Image.Type.Simple)
                        {
                            UGUIImageBinding.SetNativeSize(Image, Scale);
                        }
                    }
                    else
                    {
                        if (UseCustomSize)
                        {
                            Image.rectTransform.sizeDelta = Vector2.Scale(CustomSize, Scale);
                            Image.SetAllDirty();
                        }
                    }
                }
            }
        }
    }

}
