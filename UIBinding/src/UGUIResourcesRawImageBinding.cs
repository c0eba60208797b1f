/*
 * Loads the bound string as a texture path from Resources and shows it on the inherited RawImage.
 * With MakePixelPerfect it always uses the texture's native size, ignoring TextureCompressed, or
 * otherwise CustomSize times Scale when UseCustomSize is set.
 */
using UnityEngine;

public class UGUIResourcesRawImageBinding : UGUIRawImageBinding
{
    protected override void ApplyNewValue(string newValue)
    {
        if (RawImage != null)
        {
            if (!string.IsNullOrEmpty(newValue))
            {
                // A missing asset yields null, and in that case the texture and size stay
                // unchanged.
                var texture = Resources.Load<Texture>(newValue);
                if (texture != null)
                {
                    RawImage.texture = texture;
                    if (MakePixelPerfect)
                    {
                        UGUIRawImageBinding.SetNativeSize(RawImage, Scale);
                    }
                    else
                    {
                        if (UseCustomSize)
                        {
                            RawImage.rectTransform.sizeDelta = Vector2.Scale(CustomSize, Scale);
                        }
                    }
                }
            }
        }
    }

}
