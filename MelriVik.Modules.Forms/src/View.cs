/*
 * Base for a screen built from forms on a TPanel created in the constructor. A view-level data
 * source and adapter go to each form added without its own, and the setters push new values to
 * every form already held, overwriting theirs. Render walks the forms in order, titles each,
 * renders plain fields through RenderField, which subclasses must override, and inlines nested
 * forms held by widgets. Load, save and validation go to each form in turn.
 */
using System;
using System.Collections.Generic;
using MelriVik.Modules.Forms.Adapters;
using MelriVik.Modules.Forms.Widgets;

namespace MelriVik.Modules.Forms
{
    public abstract class View<TPanel> where TPanel : new()
    {
        protected List<Form> _forms = new List<Form>();
        public TPanel Panel { get; protected set; }

        protected View()
        {
            this.Panel = new TPanel();
        }

        public void AddForm(Form form)
        {
            // A form's own source or adapter is kept here, but a later SetDataSource or
            // SetDataSourceAdapter on the view replaces it.
            if (form.DataSource == null)
            {
                form.SetDataSource(_dataSource);
            }

            if (form.DataAdapter == null)
            {
                form.SetDataSourceAdapter(_adapter);
            }

            _forms.Add(form);
        }

        public void AddForms(List<Form> forms)
        {
            foreach (var form in forms)
            {
                AddForm(form);
            }
        }

        public virtual void Render()
        {
            foreach (var form in _forms)
            {
                RenderForm(form, false);
            }
        }

        private void RenderForm(Form form, bool skipTitle)
        {
            if (!skipTitle)
            {
                RenderTitle(form);
            }

            foreach (var field in form.GetFields())
            {
                // A widget carrying a Form is shown by rendering that form's fields in place,
                // without its title, recursively.
                if (field.Widget.Form == null)
                {
                    // Exact type comparison: only fields whose WidgetType is HiddenWidget itself
                    // are skipped, and they never reach RenderField.
                    if (field.WidgetType == typeof(HiddenWidget))
                    {
                        continue;
                    }

                    RenderField(field, form);
                }
                else
                {
                    RenderForm(field.Widget.Form, true);
                }
            }
        }

        public IEnumerable<Form> GetForms()
        {
            return _forms;
        }

        protected virtual void RenderTitle(Form form)
        {
            
        }

        protected virtual void RenderField(Field field, Form form)
        {
            throw new NotImplementedException();
        }

        public virtual void Clear()
        {
            // Drops the form list only; nothing on Panel is touched here.
            _forms.Clear();
        }

        public void LoadData()
        {
            foreach (var form in _forms)
            {
                form.LoadData();
            }
        }

        public void SaveData()
        {
            foreach (var form in _forms)
            {
                form.SaveData();
            }
        }

        private object _dataSource;

        public void SetDataSource(object dataSource)
        {
            _dataSource = dataSource;
            foreach (var form in _forms)
            {
                form.SetDataSource(dataSource);
            }
        }

        private DataAdapter _adapter;

        public void SetDataSourceAdapter(DataAdapter adapter)
        {
            _adapter = adapter;
            foreach (var form in _forms)
            {
                form.SetDataSourceAdapter(adapter);
            }
        }

        public bool IsValid()
        {
            var everyFieldIsValid = true;

            foreach (var form in _forms)
            {
                // No early exit, so every form's fields raise their validation events.
                if (!form.IsValid())
                {
                    everyFieldIsValid = false;
                }
            }

            return everyFieldIsValid;

        }




    }
}
