using System;
using UnityEngine;

namespace UIBinding
{
    public class ActionBinding : MonoBehaviour
    {
        public Action Action;
    }

    public class ParamsActionBinding : MonoBehaviour
    {
        public Action<object[]> Action;

        public object[] Args;
    }

    /// <summary>
    /// A bound value: setting Value shows it through ApplyNewValue; a value entered in the view comes
    /// in through ApplyInputValue and is told to the caller by OnValueInput.
    /// </summary>
    public abstract class ValueBinding<T> : MonoBehaviour
    {
        private T _value;

        /// <summary>
        /// Set by a binding while it applies input, so that ApplyNewValue does not write it back.
        /// </summary>
        protected bool IgnoreChanges;

        public event Action<T> OnValueInput;

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                ApplyNewValue(value);
            }
        }

        protected abstract void ApplyNewValue(T newValue);

        protected void ApplyInputValue(T value)
        {
            _value = value;
            OnValueInput?.Invoke(value);
        }
    }

    public abstract class TextBinding : ValueBinding<string>
    {
    }

    public abstract class BooleanBinding : ValueBinding<bool>
    {
    }

    /// <summary>
    /// A number kept within LowerBound and UpperBound. The view is polled every frame and a changed
    /// view value comes in as input, clamped.
    /// </summary>
    public abstract class PollingCustomBoundsNumericBinding : ValueBinding<double>
    {
        public double LowerBound = 0;

        public double UpperBound = 1;

        private double _polledValue;

        protected abstract double GetValue();

        protected abstract void ApplyNewPollingCustomBoundsValue(double val);

        protected override void ApplyNewValue(double newValue)
        {
            ApplyNewPollingCustomBoundsValue(Math.Clamp(newValue, LowerBound, UpperBound));
            _polledValue = GetValue();
        }

        private void Update()
        {
            var value = GetValue();
            if (value == _polledValue) return;
            _polledValue = value;
            ApplyInputValue(Math.Clamp(value, LowerBound, UpperBound));
        }
    }
}
