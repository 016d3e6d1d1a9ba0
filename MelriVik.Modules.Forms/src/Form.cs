/*
 * Keeps an ordered set of fields, each id at the same index in a parallel list, and relays every
 * widget's user edits as its own DataChangedByUser event with the widget as sender. Loading and
 * saving hand the whole field list and DataSource to the DataAdapter, so both must be set,
 * directly or through View.AddForm, before LoadData or SaveData. Validation runs over every field.
 */
using System.Collections.Generic;
using MelriVik.Modules.Forms.Adapters;
using MelriVik.Modules.Forms.Widgets;

namespace MelriVik.Modules.Forms
{
    /// <summary>
    /// Represents a logical component within the View. Could be a table, a list of options, a card, it's really up to how you choose to think of it.
    /// </summary>
    public class Form
    {
        private readonly List<string> _fieldIds = new List<string>();
        private readonly List<Field> _fields = new List<Field>();
        

        public event System.EventHandler DataChangedByUser;
        public event System.EventHandler DataLoaded;

        public string Title { get; set; }

        public object DataSource { get; private set; }

        public DataAdapter DataAdapter { get; private set; }

        public Field _AddField(Field field)
        {
            // Adding reads field.Widget, which builds the widget now, so the field's settings
            // should be final before this call.
            _fieldIds.Add(field.Id);
            _fields.Add(field);
            field.Widget.ValueChangedByUser += Widget_ValueChangedByUser;
            return field;
        }

        public Field AddField(Field field)
        {
            _fieldIds.Add(field.Id);
            _fields.Add(field);
            field.Widget.ValueChangedByUser += Widget_ValueChangedByUser;
            return field;
        }

        public Field<TWidget> AddField<TWidget>(Field<TWidget> field) where TWidget: Widget
        {
            // The cast cannot fail, since _AddField returns the instance it was given.
            return (Field<TWidget>)_AddField(field);
        }

        public Field<TWidget, TType> AddField<TWidget, TType>(Field<TWidget, TType> field) where TWidget : Widget
        {
            return (Field<TWidget, TType>)_AddField(field);
        }

        private void Widget_ValueChangedByUser(object sender, System.EventArgs e)
        {
            OnDataChanged(sender, e);
        }

        public Field GetField(string id)
        {
            // Unknown ids give null; with duplicate ids the first added field wins, since IndexOf
            // finds the earliest match.
            if (_fieldIds.Contains(id))
            {
                return _fields[_fieldIds.IndexOf(id)];
            }
            return null;
        }

        public IEnumerable<Field> GetFields()
        {
            // Returns the internal list itself, so it reflects fields added later.
            return _fields;
        }

        public void Reset()
        {
            foreach (var field in _fields)
            {
                field.Widget.Reset();
            }
        }

        public void SetDataSource(object dataSource)
        {
            DataSource = dataSource;
        }

        public void SetDataSourceAdapter(DataAdapter adapter)
        {
            DataAdapter = adapter;
        }

        public virtual void LoadData()
        {
            // Throws NullReferenceException when no adapter has been set.
            DataAdapter.LoadData(_fields, DataSource);
            // Raised only after the adapter returns, with null event arguments.
            DataLoaded?.Invoke(this, null);
        }

        public virtual void SaveData()
        {
            DataAdapter.SaveData(_fields, DataSource);
        }

        public virtual bool IsValid()
        {
            var everyFieldIsValid = true;

            foreach (var field in _fields)
            {
                // No early exit: with three fields and the second invalid, all three run their
                // checks and raise their events, and the result is false.
                if (!field.IsValid())
                {
                    everyFieldIsValid = false;
                }
            }

            return everyFieldIsValid;

        }

        protected void OnDataChanged(object sender, System.EventArgs e)
        {
            DataChangedByUser?.Invoke(sender, e);
        }
    }
}
