using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Base of the image bindings that show a sprite named by the bound string.
/// </summary>
public abstract class UGUIImageBinding : UIBinding.TextBinding
{
    public Image Image;

    [HideInInspector]
    public bool MakePixelPerfect = true;
    [HideInInspector]
    public bool UseCustomSize;

    [HideInInspector]
    public Vector2 CustomSize = new Vector2(100, 100);
    [HideInInspector]
    public Vector2 Scale = Vector2.one;

    private void Reset()
    {
        OnValidate();
    }

    private void OnValidate()
    {
        if (Image == null)
            Image = GetComponent<Image>();
    }

    private void Awake()
    {
        OnValidate();
    }

    /// <summary>
    /// Sizes the image to its sprite's rect, scaled, as UGUIRawImageBinding.SetNativeSize does from
    /// the texture.
    /// </summary>
    public static void SetNativeSize(Image image, Vector2 scale)
    {
        if (image.sprite == null)
        {
            return;
        }

        var w = Mathf.RoundToInt(image.sprite.rect.width);
        var h = Mathf.RoundToInt(image.sprite.rect.height);
        image.rectTransform.anchorMax = image.rectTransform.anchorMin;
        image.rectTransform.sizeDelta = Vector2.Scale(new Vector2(w, h), scale);
    }
}
