/*
 * Collects named SqlParameter objects in a dictionary keyed by name. Every Add overload funnels
 * into the four-argument one, which refuses a name already present and sets Size only when it is
 * positive. Get casts the stored parameter's Value to T.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace DBMapper
{
    public class SqlServerDynParameters : Dictionary<string,SqlParameter>, IDbDynParameters
    {
        public T Get<T>(string name)
        {
            if (this.ContainsKey(name))
            {
                // This is an unboxing cast, so the type must match exactly: a value stored as int
                // and read with Get<long> throws InvalidCastException.
                return (T)this[name].Value;
            }
            throw new ApplicationException("name in parameters is not exists");
        }

        public void Add<T>(string name, T value)
        {
            Add<T>(name, value, ParameterDirection.Input);
        }

        public void Add<T>(string name, T value, ParameterDirection direction)
        {
            Add<T>(name, value, direction, -1);
        }

        public void Add<T>(string name, T value, ParameterDirection direction, int size)
        {
            if (this.ContainsKey(name))
                throw new ApplicationException("name is contain");

            SqlParameter dbParam = new SqlParameter();
            dbParam.Direction = direction;
            dbParam.ParameterName = name;
            if (size > 0)
                dbParam.Size = size;
            dbParam.Value = value;

            base.Add(name, dbParam);
        }
    }
}
