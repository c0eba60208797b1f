/*
 * Forwards a Button click to the bound parameterless Action, dropping clicks while Block is set or
 * within ClickInterval seconds of the last accepted click. Awake finds the Button if none is
 * assigned and subscribes OnClick to it.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UGUIOnClickBinding : UIBinding.ActionBinding
{
    public float ClickInterval = 0.5f;

    private float _lastClickTime = 0f;

    public bool Block = false;

    public Button Button;

    private void Reset()
    {
        OnValidate();
    }

    private void OnValidate()
    {
        if (Button == null)
            Button = GetComponent<Button>();
    }

    private void Awake()
    {
        OnValidate();

        if (Button != null)
        {
            Button.onClick.AddListener(OnClick);
        }
    }

    private void OnClick()
    {
        if (Action != null && !Block)
        {
            // Uses real time, so a zero timeScale does not pause the cooldown. Rejected clicks
            // leave _lastClickTime as it was.
            if (Time.realtimeSinceStartup - _lastClickTime < this.ClickInterval)
            {
                return;
            }

            _lastClickTime = Time.realtimeSinceStartup;
            Action();
        }
    }
}
