/*
 * Turns the found Graphic's enabled flag on or off from the bound boolean, which hides or shows
 * its rendering.
 */
using UnityEngine;
using UnityEngine.UI;

public class UGUIVisibleBinding : UIBinding.BooleanBinding
{
    [InspectorReadOnly]
    public Graphic Graphic;

    private void Reset()
    {
        OnValidate();
    }

    private void OnValidate()
    {
        // Only Reset and OnValidate assign this, since there is no Awake lookup.
        if (Graphic == null)
            Graphic = GetComponent<Graphic>();
    }

    protected override void ApplyNewValue(bool newValue)
    {
        if (Graphic != null)
        {
            Graphic.enabled = newValue;
        }
    }
}
