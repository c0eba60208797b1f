/*
 * Works like the parameterless click binding, except that it passes the bound Args to the Action.
 * Accepted clicks go through the same Block and ClickInterval checks.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UGUIOnClickParamsBinding : UIBinding.ParamsActionBinding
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
            // With ClickInterval 0.5, a click at 10.3s after one accepted at 10.0s is dropped
            // without moving the window, so the next click at 10.5s fires.
            if (Time.realtimeSinceStartup - _lastClickTime < this.ClickInterval)
            {
                return;
            }

            _lastClickTime = Time.realtimeSinceStartup;
            // A handler exception is logged with this GameObject as context instead of escaping
            // into the Button's onClick call.
            try
            {
                Action(Args);
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogException(e, this.gameObject);
            }
        }
    }
}
