/*
 * Holds one statement's SQL text, operation kind and parameter list for the executor. The list
 * starts empty in the first constructor and is filled from the array in the second, so it is never
 * null. That array must not be null, since its Length is read.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

namespace DBMapper
{
    internal class SqlServerSQLEntity : ISQLEntity
    {
        private string _SQL = null;
        private List<DbParameter> _Parameters = null;

        private SQLType _OperType;

        public string SQL { get { return _SQL; } }
        public List<DbParameter> Parameters { get { return _Parameters; } }
        public SQLType SqlType { get { return _OperType; } }

        public SqlServerSQLEntity(string sql, SQLType type)
        {
            _SQL = sql;
            _OperType = type;
            _Parameters = new List<DbParameter>();
        }

        public SqlServerSQLEntity(string sql, SQLType type, SqlParameter[] parameters)
            :this(sql,type)
        {
            if (parameters.Length > 0)
                _Parameters.AddRange(parameters);
        }
    }
}
