/*
 * Defines how form field values move between a set of fields and a data source object. Every
 * member here throws NotImplementedException, so a subclass must override each member its callers
 * use.
 */
using System;
using System.Collections.Generic;

namespace MelriVik.Modules.Forms.Adapters
{
    public abstract class DataAdapter
    {
        public virtual bool HasField(Field field, object dataSource)
        {
            throw new NotImplementedException();
        }

        public virtual object GetDataForField(Field field, object dataSource)
        {
            throw new NotImplementedException();
        }

        public virtual void SetDataForField(Field field, object dataSource, object data)
        {
            throw new NotImplementedException();
        }

        public virtual void LoadData(IEnumerable<Field> fields, object dataSource)
        {
            throw new NotImplementedException();
        }

        public virtual void SaveData(IEnumerable<Field> fields, object dataSource)
        {
            throw new NotImplementedException();
        }
    }
}
