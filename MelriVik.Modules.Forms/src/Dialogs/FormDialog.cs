/*
 * Shows forms in a WinForms dialog: a scrollable content panel above a Save/Cancel bar. The
 * constructor puts a default TableLayoutView into the content panel. GenericInit swaps in the
 * given or a new view, adds the forms, binds the payload through an adapter, loads and renders it,
 * and attaches the button handlers, so the buttons do nothing before GenericInit runs. Save
 * validates unless skipped, writes values back through SaveData and closes with OK. SetHeight fits
 * the window to the content.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MelriVik.Modules.Forms.Adapters;
using MelriVik.Modules.Forms.Winforms.Views;

namespace MelriVik.Modules.Forms.Dialogs
{
    public partial class FormDialog : System.Windows.Forms.Form
    {
        private object _payload;
        private readonly string _okButtonText;

        /// <summary>
        /// Null when the payload is not a Dictionary&lt;string, object&gt;, as with a plain object
        /// bound through a ReflectionAdapter.
        /// </summary>
        public Dictionary<string, object> PayloadDictionary => _payload as Dictionary<string, object>;

        protected View<Panel> _view;

        public FormDialog(string okButtonText = "OK")
        {
            _view = new TableLayoutView();

            InitializeComponent();

            // Only possible after InitializeComponent, which creates pnlContent.
            pnlContent.Controls.Add(_view.Panel);
            _okButtonText = okButtonText;
        }

        public void GenericInit(string title, Form form, object payload = null, View<Panel> view = null, DataAdapter adapter = null, bool skipValidation = false)
        {
            GenericInit(title, new List<Form> { form }, payload, view, adapter, skipValidation);
        }

        public void GenericInit(string title, List<Form> forms, object payload = null, View<Panel> view = null, DataAdapter adapter = null, bool skipValidation = false)
        {
            //Autocreate payload and adapter
            if (payload == null && adapter == null)
            {
                _payload = new Dictionary<string, object>();
                adapter = new DictionaryAdapter();
            }
            else
            {
                // An adapter given without a payload leaves _payload null, and null is bound as
                // is.
                _payload = payload;
            }

            Text = title;

            
            if (view == null)
            {
                view = new TableLayoutView();
            }
            // The panel of the view shown so far makes way for the new one.
            pnlContent.Controls.Remove(_view.Panel);
            _view = view;

            foreach (var form in forms)
            {
                _view.AddForm(form);
            }

            // The adapter follows the payload type unless one was passed: dictionaries get a
            // DictionaryAdapter, anything else (including null) gets a ReflectionAdapter.
            if (_payload is Dictionary<string, object>)
            {
                _view.SetDataSourceAdapter(adapter ?? new DictionaryAdapter());
            }
            else
            {
                _view.SetDataSourceAdapter(adapter ?? new ReflectionAdapter());
            }
            _view.SetDataSource(_payload);
            _view.LoadData();
            _view.Render();

            btnSave.Click += (sender, args) =>
                {
                    if (!skipValidation && !_view.IsValid())
                    {
                        // Validation messages can grow the view's panel, so the window is refitted
                        // instead of closing.
                        SetHeight(_view.Panel.Height + 15);
                    }
                    else
                    {
                        _view.SaveData();
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                };

            // Replaces the designer's "Save" caption with the constructor argument, which is "OK"
            // by default.
            btnSave.Text = _okButtonText;
            
            btnCancel.Click += (sender, args) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            pnlContent.Controls.Add(_view.Panel);
            SetHeight(_view.Panel.Height + 15);
        }

        /// <summary>
        /// Example with the designer's 46-pixel save bar: pnlSaveHeight is 96. Widest content 400
        /// becomes 440, or the current Width if that is larger. A height of 300 makes the window
        /// 396 high, and it can grow to at most 1000 pixels wider.
        /// </summary>
        public void SetHeight (int height)
        {
            var pnlSaveHeight = 50 + pnlSave.Height;
            var controlsWidth = 0;
            foreach (Control control in pnlContent.Controls)
            {
                if (control.Width > controlsWidth)
                    controlsWidth = control.Width;
            }
            controlsWidth += 40;
            if (Width > controlsWidth)
                controlsWidth = Width;
            pnlContent.AutoScrollMinSize = new Size(controlsWidth - 40, height);
            MinimumSize = new Size(controlsWidth, 55);
            MaximumSize = new Size(controlsWidth + 1000, height + pnlSaveHeight);
            Height = height + pnlSaveHeight;
        }
    }
}
