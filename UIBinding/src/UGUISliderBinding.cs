/*
 * Connects a Slider to a polling numeric binding. The binding reads the slider value through
 * GetValue and writes values back as float.
 */
using UnityEngine;
using UnityEngine.UI;

public class UGUISliderBinding : UIBinding.PollingCustomBoundsNumericBinding
{
    public Slider Slider;

    private void Reset()
    {
        OnValidate();
    }

    private void OnValidate()
    {
        if (Slider == null)
            Slider = GetComponent<Slider>();
    }

    private void Awake()
    {
        OnValidate();
    }

    protected override double GetValue()
    {
        if (Slider != null)
            return Slider.value;

        // Without a Slider, the polled value reads as zero.
        return 0f;
    }

    protected override void ApplyNewPollingCustomBoundsValue(double val)
    {
        if (Slider != null)
        {
            // Narrowing from double can lose precision, and the Slider clamps the value to its own
            // min and max.
            Slider.value = (float)val;
        }
    }
}
