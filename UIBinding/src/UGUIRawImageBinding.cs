/*
 * Shows a texture on a RawImage, looked up from the bound string key through the static
 * TextureLoader, and then sizes the rect. With MakePixelPerfect it uses either the size reported
 * by TextureSizeLoader (for compressed textures) or the texture's native size. Otherwise it uses
 * CustomSize, but only when UseCustomSize is set. Scale multiplies whichever size is picked.
 * UpdateScale reapplies the same sizing with a new uniform scale and no reload.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UGUIRawImageBinding : UIBinding.TextBinding
{
    /// <summary>
    /// Static and shared by every instance, so they must be assigned before any value arrives. When
    /// TextureLoader is null, every value is ignored.
    /// </summary>
    public static Func<string, Texture> TextureLoader;
    public static Func<string, Vector2> TextureSizeLoader;

    public RawImage RawImage;

    [HideInInspector]
    public bool MakePixelPerfect = true;
    [HideInInspector]
    public bool TextureCompressed;
    [HideInInspector]
    public bool UseCustomSize;

    [HideInInspector]
    public Vector2 CustomSize = new Vector2(100, 100);
    [HideInInspector]
    public Vector2 Scale = Vector2.one;

    /// <summary>
    /// Remembered from the last compressed load so that UpdateScale can resize without calling the
    /// loader again. Zero means no usable size was reported.
    /// </summary>
    [NonSerialized]
    public Vector2 TextureOriginalSize;

    private void Reset()
    {
        OnValidate();
        if (RawImage != null)
        {
            // Seeds the custom size from the current rect, so turning custom size on later does
            // not resize it.
            CustomSize = RawImage.rectTransform.sizeDelta;
        }
    }

    private void OnValidate()
    {
        if (RawImage == null)
            RawImage = GetComponent<RawImage>();
    }

    private void Awake()
    {
        OnValidate();
    }
    /// <summary>
    /// Empty keys, a missing loader or a null texture leave the current texture and size untouched.
    /// When MakePixelPerfect is off and UseCustomSize is off, only the texture changes.
    /// </summary>
    protected override void ApplyNewValue(string newValue)
    {
        if (RawImage != null)
        {
            if (!string.IsNullOrEmpty(newValue) && TextureLoader != null)
            {
                Texture tex = TextureLoader(newValue);
                if (tex != null)
                {
                    RawImage.texture = tex;
                    if (MakePixelPerfect)
                    {
                        if (TextureCompressed)
                        {
                            // Compressed textures may not match their source dimensions, so the
                            // intended size comes from the loader. For example, (64,32) with Scale
                            // (2,2) gives (128,64).
                            TextureOriginalSize = TextureSizeLoader(newValue);
                            // A zero size from the loader falls back to the texture's own
                            // dimensions.
                            if (TextureOriginalSize != Vector2.zero)
                            {
                                RawImage.rectTransform.sizeDelta = Vector2.Scale(TextureOriginalSize, Scale);
                            }
                            else
                            {
                                SetNativeSize(RawImage, Scale);
                            }
                        }
                        else
                        {
                            SetNativeSize(RawImage, Scale);
                        }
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

    /// <summary>
    /// The size is the texture size times the visible uvRect fraction, rounded, then scaled. For
    /// example, a 256x128 texture with uvRect 0.5x1 gives 128x128, and scale (2,2) makes it
    /// 256x256.
    /// </summary>
    public static void SetNativeSize(RawImage image, Vector2 scale)
    {
        if (image.mainTexture == null)
        {
            return;
        }

        var w = Mathf.RoundToInt(image.mainTexture.width * image.uvRect.width);
        var h = Mathf.RoundToInt(image.mainTexture.height * image.uvRect.height);
        // Collapsing the anchors to one point makes sizeDelta the rect's real size instead of an
        // offset from stretched anchors.
        image.rectTransform.anchorMax = image.rectTransform.anchorMin;
        image.rectTransform.sizeDelta = Vector2.Scale(new Vector2(w, h), scale);
    }

    /// <summary>
    /// Runs the same size choice as ApplyNewValue with the current texture, using Scale = (scale,
    /// scale).
    /// </summary>
    [InspectorButton()]
    public virtual void UpdateScale(float scale)
    {
        Scale = Vector2.one * scale;
        if (RawImage != null)
        {
            if (MakePixelPerfect)
            {
                if (TextureCompressed)
                {
                    if (TextureOriginalSize != Vector2.zero)
                    {
                        RawImage.rectTransform.sizeDelta = Vector2.Scale(TextureOriginalSize, Scale);
                    }
                    else
                    {
                        SetNativeSize(RawImage, Scale);
                    }
                }
                else
                {
                    SetNativeSize(RawImage, Scale);
                }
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
