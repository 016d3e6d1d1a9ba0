/*
 * Defines what every widget offers a field: value get and set, data source, enablement, focus and
 * a required check. The value and data members throw NotImplementedException unless overridden.
 * SetInitialValue remembers the value for Reset and applies it through SetValue, and subclasses
 * report edits through OnValueChangedByUser. Form is set by a widget that wraps a nested form,
 * which View renders inline.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace MelriVik.Modules.Forms
{
    public class Widget
    {
        public Form Form { get; protected set; }

        public Type PreferredType { get; set; }

        public string ValueMember { get; set; }

        public Widget()
        {
            PreferredType = null;
        }

        public virtual void Clear()
        {
            throw new NotImplementedException("");
        }

        public virtual void SetDataSource(object obj)
        {
            throw new NotImplementedException("");
        }

        public virtual object GetValue()
        {
            throw new NotImplementedException("");
        }

        public virtual void SetValue(object obj)
        {
            throw new NotImplementedException("");
        }

        private object _initialValue;
        public virtual void SetInitialValue(object obj)
        {
            _initialValue = obj;
            SetValue(obj);
        }

        /// <summary>
        /// Before any SetInitialValue this passes null to SetValue.
        /// </summary>
        public virtual void Reset()
        {
            SetValue(_initialValue);
        }

        public event EventHandler ValueChangedByUser;

        protected void OnValueChangedByUser(EventArgs e)
        {
            ValueChangedByUser?.Invoke(this, e);
        }

        public virtual bool Focus()
        {
            return false;
        }

        public virtual IEnumerable<string> Validate(bool required)
        {
            // Null always fails; an empty string fails only when PreferredType is string, so ""
            // with PreferredType int passes. The iterator runs only when the result is enumerated.
            if (required)
            {
                if ((GetValue() == null)
                    || (PreferredType == typeof(string) && string.IsNullOrEmpty(GetValue().ToString())))
                {
                    yield return "This field is required.";
                }
            }
        }

        public virtual bool Enabled
        {
            get { return true; }
            set {  }
        }

    }
}
