/*
 * Keeps a Toggle and a boolean binding in step. Update checks isOn every frame and pushes user
 * changes into the binding. ApplyNewValue writes binding values into the toggle.
 */
using UnityEngine;
using UnityEngine.UI;

public class UGUIToggleBinding : UIBinding.BooleanBinding
{
    [InspectorReadOnly]
    public Toggle Toggle;

    /// <summary>
    /// Starts false, so a toggle that is on at start is pushed into the binding on its first
    /// Update.
    /// </summary>
    private bool _prevState = false;

    private void Reset()
    {
        OnValidate();
    }

    private void OnValidate()
    {
        if (Toggle == null)
            Toggle = GetComponent<Toggle>();
    }

    private void Awake()
    {
        OnValidate();
    }

    private void Update()
    {
        if (Toggle != null && _prevState != Toggle.isOn)
        {
            _prevState = Toggle.isOn;
            // While this flag is set, ApplyNewValue returns early, so a value that came from the
            // toggle is not written back to it.
            IgnoreChanges = true;
            ApplyInputValue(Toggle.isOn);
            IgnoreChanges = false;
        }
    }

    protected override void ApplyNewValue(bool newValue)
    {
        if (IgnoreChanges)
        {
            return;
        }

        if (Toggle != null)
        {
            Toggle.isOn = newValue;
        }
    }
}
