/*
 * Copies values between form fields and the public properties of any object by reflection,
 * matching each field to the property named by its Link, or by its Id when Link is null or empty.
 * LoadData and SaveData move all matched values at once, from properties into widgets or back; the
 * per-field methods look up one property each time.
 */
using System.Collections.Generic;
using System.Reflection;

namespace MelriVik.Modules.Forms.Adapters
{
    public class ReflectionAdapter : DataAdapter
    {
        /// <summary>
        /// Builds a lookup from property name to field so each property of the source is matched
        /// with one dictionary probe.
        /// </summary>
        private Dictionary<string, Field> GetFieldsAsDict(IEnumerable<Field> fields)
        {
            Dictionary<string, Field> dict = new Dictionary<string, Field>();
            foreach (var field in fields)
            {
                // A non-empty link takes precedence over the id, so a field with a link is never
                // matched by its id. If two fields share a key, the later one wins.
                string dictKey = string.IsNullOrEmpty(field.Link) ? field.Id : field.Link;
                dict[dictKey] = field;
            }

            return dict;
        }

        public override void LoadData(IEnumerable<Field> fields, object dataSource)
        {
            var fieldsDict = GetFieldsAsDict(fields);

            // Properties with no matching field are skipped, and fields with no matching property
            // are left unchanged.
            foreach (var prop in dataSource.GetType().GetProperties())
            {
                if (fieldsDict.ContainsKey(prop.Name))
                {
                    fieldsDict[prop.Name].Widget.SetValue(prop.GetValue(dataSource, null));
                }
            }
        }

        public override void SaveData(IEnumerable<Field> fields, object dataSource)
        {
            var fieldsDict = GetFieldsAsDict(fields);
            foreach (var prop in dataSource.GetType().GetProperties())
            {
                if (fieldsDict.ContainsKey(prop.Name))
                {
                    // The widget value is passed on unconverted, so it must already fit the
                    // property type.
                    prop.SetValue(dataSource, fieldsDict[prop.Name].Widget.GetValue(), null);
                }
            }
        }

        public override object GetDataForField(Field field, object dataSource)
        {

            string propName = string.IsNullOrEmpty(field.Link) ? field.Id : field.Link;

            var prop = dataSource.GetType().GetProperty(propName);
            if (prop == null)
            {
                // A missing property and a property holding null both yield null; HasField tells
                // them apart.
                return null;
            }

            return prop.GetValue(dataSource, null);
        }

        public override void SetDataForField(Field field, object dataSource, object data)
        {
            string propName = string.IsNullOrEmpty(field.Link) ? field.Id : field.Link;

            var prop = dataSource.GetType().GetProperty(propName);
            if (prop == null)
            {
                return;
            }
 
            prop.SetValue(dataSource, data, null);
            
        }

        public override bool HasField(Field field, object dataSource)
        {
            string propName = string.IsNullOrEmpty(field.Link) ? field.Id : field.Link;

            var prop = dataSource.GetType().GetProperty(propName);
            return prop != null;
        }
    }
}
