/*
 * Reads and writes form field values in a Dictionary<string, object>. Each field is keyed by its
 * Link, or by its Id when Link is null or empty. LoadData pushes stored values into the widgets,
 * SaveData copies widget values back, and the single-field members look up or set the same key.
 */
using System.Collections.Generic;

namespace MelriVik.Modules.Forms.Adapters
{
    public class DictionaryAdapter : DataAdapter
    {
        public override void LoadData(IEnumerable<Field> fields, object dataSource)
        {
            // The data source must be a Dictionary<string, object>; any other type makes the cast
            // throw InvalidCastException.
            Dictionary<string, object> d = (Dictionary<string, object>)dataSource;

            foreach(Field field in fields)
            {
                // A field whose key is absent is skipped and its widget keeps its current value;
                // e.g. a field with Link "name" and no "name" entry is left alone even if its Id
                // is a key.
                if (!string.IsNullOrEmpty(field.Link) && d.ContainsKey(field.Link))
                {
                    field.Widget.SetValue(d[field.Link]);
                }
                else if(string.IsNullOrEmpty(field.Link) && d.ContainsKey(field.Id))
                {
                    field.Widget.SetValue(d[field.Id]);
                }
            }
        }

        public override void SaveData(IEnumerable<Field> fields, object dataSource)
        {
            Dictionary<string, object> d;
            if (dataSource == null)
            {
                d = new Dictionary<string, object>();
            }
            else
            {
                d = (Dictionary<string, object>)dataSource;
            }

            foreach (Field field in fields)
            {
                if (!string.IsNullOrEmpty(field.Link))
                {
                    d[field.Link] = field.Widget.GetValue();
                }
                else if (string.IsNullOrEmpty(field.Link))
                {
                    d[field.Id] = field.Widget.GetValue();
                }
            }
        }

        public override bool HasField(Field field, object dataSource)
        {
            return ((Dictionary<string, object>)dataSource).ContainsKey(string.IsNullOrEmpty(field.Link) ? field.Id : field.Link);
        }

        public override object GetDataForField(Field field, object dataSource)
        {
            // A missing key gives null, as ReflectionAdapter does for a missing property.
            Dictionary<string, object> d = (Dictionary<string, object>)dataSource;
            string key = string.IsNullOrEmpty(field.Link) ? field.Id : field.Link;
            return d.ContainsKey(key) ? d[key] : null;
        }

        /// <summary>
        /// The indexer adds the key when it is absent and overwrites it otherwise.
        /// </summary>
        public override void SetDataForField(Field field, object dataSource, object data)
        {
            ((Dictionary<string, object>)dataSource)[string.IsNullOrEmpty(field.Link) ? field.Id : field.Link] = data;
        }
    }
}
