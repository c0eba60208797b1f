/*
 * Writes the bound string into a UI Text, finding the Text on this GameObject if none is assigned.
 */
using UnityEngine;
using UnityEngine.UI;

public class UGUITextBinding : UIBinding.TextBinding
{
    public Text Label;

    private void Reset()
    {
        OnValidate();
    }

    private void OnValidate()
    {
        if (Label == null)
            Label = gameObject.GetComponent<Text>();
    }

    private void Awake()
    {
        OnValidate();
    }

    protected override void ApplyNewValue(string newValue)
    {
        if (Label != null)
        {
            // A null value is passed straight to the Text.
            Label.text = newValue;
        }
    }
}
