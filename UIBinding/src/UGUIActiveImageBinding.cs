using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Base of the image bindings that show ActivePath or DeactivePath by the bound flag.
/// </summary>
public abstract class UGUIActiveImageBinding : UIBinding.BooleanBinding
{
    public Image Image;

    public string ActivePath;

    public string DeactivePath;

    [HideInInspector]
    public bool MakePixelPerfect = true;

    [HideInInspector]
    public Vector2 ActiveScale = Vector2.one;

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
}
