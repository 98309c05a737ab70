/*
 * Holds one SQL text, its statement kind and its parameter list, all fixed at construction. Only
 * the list's contents can change afterwards, through the returned List.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OracleClient;

namespace DBMapper
{
    /// <summary>
    /// SQL实体包括 SQL语句，和数据库调用类型，参数列表
    /// </summary>
    internal class OracleSQLEntity : ISQLEntity
    {
        private string _SQL = null;
        private List<DbParameter> _Parameters = null;
        private SQLType _OperType;


        /// <summary>
        /// SQL 语句
        /// </summary>
        public string SQL
        {
            get { return this._SQL; }
        }

        /// <summary>
        /// 参数列表
        /// </summary>
        public List<DbParameter> Parameters
        {
            get { return this._Parameters; }
        }

        /// <summary>
        /// Sql 语句类型
        /// </summary>
        public SQLType SqlType
        {
            get { return this._OperType; }
        }


        public OracleSQLEntity(string sql, SQLType type)
        {
            this._SQL = sql;
            this._OperType = type;
            // The list is always created, so Parameters is never null and callers can copy from it
            // without checks.
            this._Parameters = new List<DbParameter>();
        }

        public OracleSQLEntity(string sql, SQLType type, OracleParameter[] parameters)
            : this(sql, type)
        {
            // The array must not be null. Its elements are added by reference, so the entity
            // shares those parameter objects with the caller.
            if (parameters.Length > 0)
                this._Parameters.AddRange(parameters);
        }
    }
}
