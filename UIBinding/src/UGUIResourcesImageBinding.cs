/*
 * Loads the bound string as a sprite path from Resources and shows it on the inherited Image.
 * Sizing follows the base image settings: native size for Simple images when MakePixelPerfect is
 * set, otherwise CustomSize times Scale when UseCustomSize is set.
 */
using UnityEngine;
using UnityEngine.UI;

public class UGUIResourcesImageBinding : UGUIImageBinding
{
    protected override void ApplyNewValue(string newValue)
    {
        if (Image != null)
        {
            if (!string.IsNullOrEmpty(newValue))
            {
                // Returns null for a path with no matching sprite, and in that case the current
                // sprite stays.
                Sprite sprite = Resources.Load<Sprite>(newValue);
                if (sprite != null)
                {
                    Image.sprite = sprite;
                    if (MakePixelPerfect)
                    {
                        // Sliced, tiled and filled images keep their layout size instead of
                        // snapping to the sprite's native size.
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
                            // Forces layout, vertices and material to rebuild after the sprite and
                            // size change.
                            Image.SetAllDirty();
                        }
                    }
                }
            }
        }
    }
}
