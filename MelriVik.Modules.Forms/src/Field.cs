/*
 * Describes one form input and builds its widget on first use of Widget, from WidgetType via
 * Activator, passing it the field's Type, ValueMember, DataSource and InitialValue. Value and
 * validation both go through that one widget, so the settings it copies must be in place before
 * the first access, which Form.AddField triggers. IsValid gathers the widget's required check and
 * each registered function's message, then raises the valid or invalid event. The generic
 * subclasses fix the widget type, and optionally the value type, and add typed accessors.
 */
using System;
using System.Collections.Generic;

namespace MelriVik.Modules.Forms
{
    public class Field
    {
        public delegate void InvalidFieldHandler(IEnumerable<string> errorMessages);
        public delegate void ValidFieldHandler();

        public event InvalidFieldHandler OnInvalidField;
        public event ValidFieldHandler OnValidField;

        protected Widget _widget;

        public string Id { get; }
        public string Title { get; set; }
        public string HelpText { get; set; }

        public Type Type { get; }
        public Type WidgetType { get; }

        public object InitialValue { get; set; }
        public object DataSource { get; set; }
        public string Link { get; set; }
        public string Description { get; set; }
        public string ValueMember { get; set; }

        public bool Required { get; set; }
        /// <summary>
        /// The null check makes every later read return the same instance, so InitialValue,
        /// DataSource or ValueMember changed after the first read no longer reach the widget.
        /// </summary>
        public virtual Widget Widget
        {
            get
            {
                if (_widget == null)
                {
                    InitializeWidget();
                }

                return _widget;
            }
        }

        /// <summary>
        /// Reading or writing before the widget exists first builds it, which applies InitialValue,
        /// so a value set here then overrides the initial one.
        /// </summary>
        public virtual object Value
        {
            get
            {
                return this.Widget.GetValue();
            }
            set
            {
                this.Widget.SetValue(value);
            }
        }

        private void InitializeWidget()
        {
            // WidgetType needs a public parameterless constructor, and the cast throws
            // InvalidCastException when the created object is not a Widget.
            _widget = (Widget)Activator.CreateInstance(WidgetType);
            _widget.PreferredType = Type;

            _widget.ValueMember = ValueMember;

            // The data source goes in before the initial value so list widgets can select among
            // their items; DropDownWidget, for example, falls back to its first item only when
            // items are present.
            if (DataSource != null)
            {
                _widget.SetDataSource(DataSource);
            }
            _widget.SetInitialValue(InitialValue);
        }

        private readonly List<Func<object, string>> _validationFuncs = new List<Func<object, string>>();
        public Field(string id, string title, Type type, Type widgetType)
        {
            Id = id;
            Title = title;
            Type = type;
            WidgetType = widgetType;
        }

        public Field(string id, string title, string helpText, Type type, Type widgetType, object initialValue = null,
            object dataSource = null, string link = null, string description = null, bool required = false)
        {
            Id = id;
            Title = title;
            HelpText = helpText;
            Type = type;
            WidgetType = widgetType;
            InitialValue = initialValue;
            DataSource = dataSource;
            Link = link;
            Description = description;
            Required = required;
        }

        public bool IsValid()
        {
            var errors = new List<string>();
            errors.AddRange(this.Widget.Validate(Required));

            foreach (var validationFunc in _validationFuncs)
            {
                // Each function gets the widget's current value and passes by returning null or an
                // empty string; any other text counts as one error, added after the widget's own
                // messages.
                var error = validationFunc.Invoke(this.Widget.GetValue());
                if (!string.IsNullOrEmpty(error))
                {
                    errors.Add(error);
                }
            }

            // The events fire on every call, so listeners see each validation result, not only
            // changes.
            if (errors.Count == 0)
            {
                OnValidField?.Invoke();
                return true;
            }

            OnInvalidField?.Invoke(errors);
            return false;
        }

        public void RegisterValidationFunc(Func<object, string> function)
        {
            _validationFuncs.Add(function);
        }
    }

    public class Field<TWidget> : Field where TWidget: Widget
    {
        public Field(string id, string title, Type type) : base(id, title, type, typeof(TWidget))
        {
        }

        public Field(string id, string title, string helpText, Type type, object initialValue = null, object dataSource = null, string link = null) 
            : base(id, title, helpText, type, typeof(TWidget), initialValue, dataSource, link)
        {
        }

        public TWidget Widget
        {
            get { return (TWidget)base.Widget; }
        }
    }

    public class Field<TWidget, TType> : Field where TWidget: Widget
    {
        public Field(string id, string title) : base(id, title, typeof(TType), typeof(TWidget))
        {
        }

        public Field(string id, string title, string helpText="", object initialValue=null, object dataSource=null, string link=null)
            : base(id, title, helpText, typeof(TType), typeof(TWidget), initialValue, dataSource, link)
        {
        }

        public TWidget Widget
        {
            get { return (TWidget)base.Widget; }
        }
        /// <summary>
        /// Hides the object Value; the cast unboxes or downcasts without conversion, so TType must
        /// match what the widget returns, e.g. string for TextWidget, or the read throws
        /// InvalidCastException.
        /// </summary>
        public new TType Value
        {
            get
            {
                return (TType)this.Widget.GetValue();
            }
            set
            {
                this.Widget.SetValue(value);
            }
        }
    }
}
