/*
 * Keeps named Oracle parameters in a dictionary keyed by name. The Add overloads all lead to the
 * one that builds each parameter, and Get reads a value back by name, cast to the requested type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;

namespace DBMapper
{
    public class OracleDynParameters : Dictionary<string, OracleParameter>, IDbDynParameters
    {
        public T Get<T>(string name)
        {
            if (ContainsKey(name))
            {
                // The cast throws InvalidCastException when the stored value is not a T.
                return (T)base[name].Value;
            }
            else
                throw new ApplicationException("name in parameters is not exists");
        }

        public void Add<T>(string name, T value)
        {
            this.Add<T>(name, value, ParameterDirection.Input);
        }

        public void Add<T>(string name, T value, ParameterDirection direction)
        {
            // -1 means no size is set, because only sizes above zero are applied.
            this.Add(name, value, direction, -1);
        }

        public void Add<T>(string name, T value, ParameterDirection direction, int size)
        {
            // Duplicate names are rejected before any parameter is built.
            if (ContainsKey(name))
                throw new ApplicationException("name is contain");

            OracleParameter parameter = new OracleParameter();

            parameter.Direction = direction;

            parameter.ParameterName = name;

            if (size > 0)
                parameter.Size = size;

            parameter.Value = value;

            base.Add(name, parameter);
        }
    }
}
