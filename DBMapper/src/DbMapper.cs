/*
 * Builds a database mapper by provider name and runs queued SQL statements on it. The mapper keeps
 * a queue of statement entities and a single shared connection, command and data adapter, all
 * created from one DbProviderFactory. Each run opens the connection, binds the entity's parameters
 * to the shared command, executes, closes the connection and removes the entity from the queue
 * once it succeeds. Dispose flushes any writes still queued. A query helper runs one select
 * through the explicit _IDbExecute interface and copies each result row onto a new T, matching
 * columns by property name or by the table-qualified name "table#property".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

using System.Security;
using System.Data.Common;

namespace DBMapper
{
    /// <summary>
    /// 主要的Mapper工厂类
    /// </summary>
    public class DbMapper
    {
        /// <summary>
        /// 创建DbMapper 
        /// </summary>
        /// <param name="dbProvider">创建的Privder</param>
        /// <param name="dbLink">连接字符串</param>
        /// <returns>返回新的IDbMapper对象</returns>
        public static IDbMapper CreateDbMapper(string dbProvider, string dbLink)
        {
            // The provider string is compared with ordinal, case-sensitive equality, so any other
            // value leaves rDbMapper null and the method returns null.
            DbMapperPrivder rDbMapper = null;
            if (dbProvider == PROVIDER_ORACLE)
            {
                rDbMapper = new OracleDbMapper();
                rDbMapper.Connection(dbLink);
            }
            if (dbProvider == PROVIDER_SQLSERVER)
            {
                rDbMapper = new SqlServerDbMapper();
                rDbMapper.Connection(dbLink);
            }
            // A provider object whose Connection call throws is never returned.
            return (IDbMapper)rDbMapper;
        }
        /// <summary>
        /// Oracle's parameter marker; SqlBuilder splits SQL Server statements on the '@' one below.
        /// </summary>
        internal static readonly char[] SPLIT_SQL_PARAMS_IDENTY = new char[] { ':' };
        /// <summary>
        /// This is the SQL Server counterpart of the ':' marker above.
        /// </summary>
        internal static readonly char[] SPLIT_SQLSERVER_PARAMS_IDENTY = new char[] { '@' };
        /// <summary>
        /// This marks a table-qualified column name, as in "User#Name".
        /// </summary>
        internal static readonly char[] SPLIT_TABLE_PARAM_IDENTY = new char[] { '#' };
        /// <summary>
        /// A parameter name ends at the first of these.
        /// </summary>
        internal static readonly char[] SPLIT_SQL_PARAMS_END = new char[] { ' ', ',', ')', '\r', '\n', '\t' };
        /// <summary>
        /// This is the same marker as SPLIT_SQL_PARAMS_IDENTY, held as a single char.
        /// </summary>
        internal static readonly char CHAR_SQL_PARAMS_IDENTY = ':';
        /// <summary>
        /// ToListCommon joins a table name and a property name with this char when a column is not
        /// found under the bare property name.
        /// </summary>
        internal static readonly char CHAR_TABLE_PARAM_IDENTY = '#';
        /// <summary>
        /// oracle的访问名称
        /// </summary>
        public static readonly string PROVIDER_ORACLE = "System.Data.OracleClient";

        /// <summary>
        /// sqlserver的访问名称
        /// </summary>
        public static readonly string PROVIDER_SQLSERVER = "System.Data.SqlClient";

    }
    /// <summary>
    /// 主键属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
        /// <summary>
        /// 类名
        /// </summary>
        public static Type CLASS_TYPE = typeof(PrimaryKeyAttribute);
    }
    /// <summary>
    /// DbMapper实现类
    /// </summary>
    public abstract class DbMapperPrivder : IDbExecute, IDisposable, _IDbExecute
    {
        /// <summary>
        /// 初始化DBProvider类型
        /// </summary>
        /// <param name="connString">支持的数据库类型</param>
        public abstract void Connection(string connString);

        /// <summary>
        /// 执行的SQL集
        /// </summary>
        protected IList<ISQLEntity> dbSQLs = null;
        /// <summary>
        /// 工厂
        /// </summary>
        protected DbProviderFactory _Dbfactory = null;
        /// <summary>
        /// 连接
        /// </summary>
        protected DbConnection _DbConnection = null;
        /// <summary>
        /// 命令
        /// </summary>
        protected DbCommand _DbCommand = null;
        /// <summary>
        /// 数据适配器
        /// </summary>
        protected DbDataAdapter _DbDataAdapter = null;
        /// <summary>
        /// The queue is created here, so it is never null. The factory, connection, command and
        /// adapter stay null until InitConnection runs.
        /// </summary>
        protected DbMapperPrivder()
        {
            dbSQLs = new List<ISQLEntity>();
        }
        /// <summary>
        /// 初始化Connection
        /// </summary>
        /// <param name="dbPrivder">选择的dbProvider</param>
        protected virtual void InitConnection(string dbPrivder)
        {
            // DbProviderFactories throws ArgumentException when no factory is registered under
            // this invariant name.
            _Dbfactory = DbProviderFactories.GetFactory(dbPrivder);
            _DbConnection = _Dbfactory.CreateConnection();
            _DbCommand = _Dbfactory.CreateCommand();
            _DbDataAdapter = _Dbfactory.CreateDataAdapter();
        }
        /// <summary>
        /// 执行当前的SQL
        /// </summary>
        /// <param name="bTransaction">是否使用事务</param>
        /// <returns>影响的行数</returns>
        public virtual int Execute(bool bTransaction)
        {
            // One command object is shared by every Execute method, so its connection, type and
            // parameters are set again on each call.
            _DbCommand.Connection = _DbConnection;
            _DbCommand.CommandType = System.Data.CommandType.Text;
            // A broken connection has to be closed before it can be opened again.
            if (_DbConnection.State == System.Data.ConnectionState.Broken)
                _DbConnection.Close();
            if (_DbConnection.State == System.Data.ConnectionState.Closed)
                _DbConnection.Open();

            DbTransaction trans = null;
            int iRowsAffected = 0;
            try
            {
                if (bTransaction)
                {
                    // Every write in the loop shares this one ReadCommitted transaction, which is
                    // attached to the shared command.
                    trans = _DbConnection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                    _DbCommand.Transaction = trans;
                }
                // Looping over a snapshot lets entries be removed from the queue during the loop.
                foreach (ISQLEntity aSQL in dbSQLs.ToArray())
                {
                    // Select and StoreProc entries are skipped here, but the Clear below still
                    // drops them once the loop ends.
                    if ((aSQL.SqlType == SQLType.Insert) || (aSQL.SqlType == SQLType.Update) || (aSQL.SqlType == SQLType.Delete))
                    {
                        // The parameters are cleared first because the command still holds the
                        // previous statement's parameters.
                        _DbCommand.Parameters.Clear();
                        _DbCommand.CommandText = aSQL.SQL;
                        foreach (DbParameter para in aSQL.Parameters)
                            _DbCommand.Parameters.Add(para);
                        iRowsAffected += _DbCommand.ExecuteNonQuery();
                        // Without a transaction a write stands once it has run, so it leaves the
                        // queue.
                        if (trans == null)
                            dbSQLs.Remove(aSQL);
                    }
                }
                // When one throws, the entries not yet run (all of them, in a transaction) remain
                // and are tried again by the next call.
                dbSQLs.Clear();
                if (trans != null)
                    trans.Commit();
            }
            catch
            {
                // On any failure the transaction is undone before the exception is rethrown with
                // its stack intact, and the finally block then closes the connection.
                if (trans != null)
                    trans.Rollback();
                throw;
            }
            finally
            {
                _DbConnection.Close();
            }
            return iRowsAffected;
        }

        /// <summary>
        /// 执行当前的SQL
        /// </summary>
        /// <returns>影响的行数</returns>
        public virtual int Execute()
        {
            // A queued Select makes Execute(ISQLEntity) throw ArgumentException, which stops this
            // loop at that entry.
            int count = 0;
            // Each entry runs on its own connection with no transaction and leaves the queue once
            // run, so when one throws, it and those after it remain.
            foreach (ISQLEntity aSQL in dbSQLs.ToArray())
            {
                count += Execute(aSQL);
                dbSQLs.Remove(aSQL);
            }
            return count;
        }
        /// <summary>
        /// 执行指定SQL
        /// </summary>
        /// <param name="aSQL">执行一个SQL</param>
        /// <returns>返回影响的行数</returns>
        protected virtual int Execute(ISQLEntity aSQL)
        {
            if (aSQL == null)
                throw new ArgumentNullException("sql entity is null");

            _DbCommand.Connection = _DbConnection;
            // Insert, Update and Delete run as text and StoreProc runs as a stored procedure. Any
            // other type, including Select, is rejected before the connection is opened.
            switch (aSQL.SqlType)
            {
                case SQLType.Insert:
                case SQLType.Update:
                case SQLType.Delete:
                    _DbCommand.CommandType = System.Data.CommandType.Text;
                    break;
                case SQLType.StoreProc:
                    _DbCommand.CommandType = System.Data.CommandType.StoredProcedure;
                    break;
                default: throw new ArgumentException("sql type error");
            }

            if (_DbConnection.State == System.Data.ConnectionState.Broken)
                _DbConnection.Close();
            if (_DbConnection.State == System.Data.ConnectionState.Closed)
                _DbConnection.Open();
            try
            {
                _DbCommand.Parameters.Clear();
                _DbCommand.CommandText = aSQL.SQL;
                foreach (DbParameter para in aSQL.Parameters)
                    _DbCommand.Parameters.Add(para);
                // This returns the count the provider reports. The finally block still closes the
                // connection, whether the call returns or throws.
                return _DbCommand.ExecuteNonQuery();
            }
            finally
            {
                _DbConnection.Close();
            }
        }

        /// <summary>
        /// 执行为数据集
        /// </summary> 
        /// <returns>返回数据集</returns>
        public virtual System.Data.DataTable ExecuteQuery()
        {
            // Only the first queued statement runs, and only it leaves the queue; an empty queue
            // gives null.
            if (dbSQLs.Count > 0)
            {
                // ExecuteQuery(ISQLEntity) removes this entry itself once Fill has finished.
                return ExecuteQuery(dbSQLs[0]);
            }
            else
                return null;

        }
        /// <summary>
        /// 执行为数据集
        /// </summary>
        /// <param name="aSQL">执行的aSQL</param>
        /// <returns>返回数据集</returns>
        protected virtual System.Data.DataTable ExecuteQuery(ISQLEntity aSQL)
        {
            if (aSQL == null)
                throw new ArgumentNullException("sql entity is null");
            if (aSQL.SqlType != SQLType.Select)
                throw new ArgumentException("sql type error");
            // The adapter fills through the shared command. The connection is opened here first,
            // so the finally block is what closes it.
            _DbDataAdapter.SelectCommand = _DbCommand;
            _DbCommand.Connection = this._DbConnection;
            _DbCommand.CommandType = System.Data.CommandType.Text;
            if (_DbConnection.State == System.Data.ConnectionState.Broken)
                _DbConnection.Close();
            if (_DbConnection.State == System.Data.ConnectionState.Closed)
                _DbConnection.Open();
            try
            {
                _DbCommand.Parameters.Clear();
                _DbCommand.CommandText = aSQL.SQL;
                foreach (DbParameter para in aSQL.Parameters)
                    _DbCommand.Parameters.Add(para);
                System.Data.DataTable dt = new System.Data.DataTable();
                _DbDataAdapter.Fill(dt);
                // The entry leaves the queue only after Fill succeeds, so a failed query stays
                // queued.
                dbSQLs.Remove(aSQL);
                return dt;
            }
            finally
            {
                _DbConnection.Close();
            }
        }
        /// <summary>
        /// 执行标量
        /// </summary>
        /// <returns>第一个结果</returns>
        public virtual object ExecuteScalar()
        {
            // There is no count check, so an empty queue makes the indexer throw
            // ArgumentOutOfRangeException.
            return ExecuteScalar(dbSQLs[0]);
        }
        /// <summary>
        /// 执行标量
        /// </summary>
        /// <param name="aSQL">执行的SQL</param>
        /// <returns>第一个结果</returns>
        protected virtual object ExecuteScalar(ISQLEntity aSQL)
        {
            if (aSQL == null)
                throw new ArgumentNullException("sql entity is null");
            if (aSQL.SqlType != SQLType.Select)
                throw new ArgumentException("sql type error");

            _DbCommand.Connection = _DbConnection;
            _DbCommand.CommandType = System.Data.CommandType.Text;
            if (_DbConnection.State == System.Data.ConnectionState.Broken)
                _DbConnection.Close();
            if (_DbConnection.State == System.Data.ConnectionState.Closed)
                _DbConnection.Open();
            try
            {
                _DbCommand.Parameters.Clear();
                _DbCommand.CommandText = aSQL.SQL;
                foreach (DbParameter para in aSQL.Parameters)
                    _DbCommand.Parameters.Add(para);
                // This gives the first column of the first row, or null when the result has no
                // rows.
                var rObj = _DbCommand.ExecuteScalar();
                dbSQLs.Remove(aSQL);
                return rObj;
            }
            finally
            {
                _DbConnection.Close();
            }
        }
        /// <summary>
        /// 执行为数据字典
        /// </summary>
        /// <returns>第一行的数据集</returns>
        public virtual Dictionary<string, object> ExecuteReader()
        {
            // As with ExecuteScalar, an empty queue throws instead of returning null.
            return ExecuteReader(dbSQLs[0]);
        }
        /// <summary>
        /// 执行为数据字典
        /// </summary>
        /// <param name="aSQL">执行的SQL</param>
        /// <returns>返回第一行的数据集</returns>
        protected virtual Dictionary<string, object> ExecuteReader(ISQLEntity aSQL)
        {
            if (aSQL == null)
                throw new ArgumentNullException("sqlentity is null");
            if (aSQL.SqlType != SQLType.Select)
                throw new ArgumentException("sql type error");

            _DbCommand.Connection = _DbConnection;
            _DbCommand.CommandType = System.Data.CommandType.Text;
            if (_DbConnection.State == System.Data.ConnectionState.Broken)
                _DbConnection.Close();
            if (_DbConnection.State == System.Data.ConnectionState.Closed)
                _DbConnection.Open();
            DbDataReader reader = null;
            try
            {
                _DbCommand.Parameters.Clear();
                _DbCommand.CommandText = aSQL.SQL;
                    
                foreach (DbParameter para in aSQL.Parameters)
                    _DbCommand.Parameters.Add(para);
                reader = _DbCommand.ExecuteReader();

                // Only the first row is read. Any further rows are ignored.
                if (reader.Read())
                {
                    int cols = reader.FieldCount;
                    Dictionary<string, object> rDic = new Dictionary<string, object>();
                    for (int i = 0; i < cols; i++)
                    {
                        string columnName = reader.GetName(i);
                        // When a column name repeats, the later value wins. For example, two
                        // columns named "ID" holding 1 and 2 give ID = 2.
                        if (rDic.ContainsKey(columnName))
                        {
                            rDic[columnName] = reader.GetValue(i);
                        }
                        else
                        {
                            rDic.Add(columnName, reader.GetValue(i));
                        }
                    }
                    // The return still runs the finally block, so the reader is closed before the
                    // dictionary reaches the caller. The values were already copied out by
                    // GetValue.
                    dbSQLs.Remove(aSQL);
                    return rDic;
                }
                // When there are no rows, the entry is still removed and the method returns null
                // below.
                reader.Close();
                dbSQLs.Remove(aSQL);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                _DbConnection.Close();
            }
            return null;
        }
        /// <summary>
        /// 实现回收接口
        /// </summary>
        public void Dispose()
        {
            try
            {
                int iCount = 0;
                // Only queued writes are counted. The loop stops at the third, because that is
                // enough to choose the transactional path.
                foreach (ISQLEntity sql in  dbSQLs)
                {
                    if ((sql.SqlType == SQLType.Insert) || (sql.SqlType == SQLType.Update) || (sql.SqlType == SQLType.Delete))
                    {
                        iCount++;
                        // Three or more queued writes run together in one transaction.
                        if (iCount > 2)
                        {
                            break;
                        }
                    }
                }
                // For example, one insert and one update give Execute(false), which runs each
                // write on its own. Three or more writes give Execute(true). When only selects or
                // stored procedures are queued, nothing runs.
                if (iCount > 0) Execute(iCount > 2);
            }
            catch
            { }
            // The null checks cover a mapper whose InitConnection never ran.
            _DbDataAdapter?.Dispose();
            _DbCommand?.Dispose();
            _DbConnection?.Dispose();
        }
        /// <summary>
        /// These explicit implementations expose the protected single-entity methods only through
        /// an _IDbExecute cast, which DbQueryPrivder uses.
        /// </summary>
        int _IDbExecute.Execute(ISQLEntity aSQL)
        {
            return Execute(aSQL);
        }
        System.Data.DataTable _IDbExecute.ExecuteQuery(ISQLEntity aSQL)
        {
            return ExecuteQuery(aSQL);
        }
        object _IDbExecute.ExecuteScalar(ISQLEntity aSQL)
        {
            return ExecuteScalar(aSQL);
        }
        Dictionary<string, object> _IDbExecute.ExecuteReader(ISQLEntity aSQL)
        {
            return ExecuteReader(aSQL);
        }
    }
    /// <summary>
    /// Holds one mapper and one select entity, and turns that entity's result into typed objects or
    /// raw rows.
    /// </summary>
    public abstract class DbQueryPrivder
    {
        /// <summary>
        /// 数据集
        /// </summary>
        protected DbMapperPrivder dbMapper;
        /// <summary>
        /// 需要查询的表
        /// </summary>
        protected System.Data.DataTable dbQryTable = null;
        /// <summary>
        /// 需要查询的SQL
        /// </summary>
        protected ISQLEntity dbSQL = null;
        internal DbQueryPrivder(DbMapperPrivder aMapper, ISQLEntity aSql)
        {
            dbMapper = aMapper;
            dbSQL = aSql;
        }
        /// <summary>
        /// 使用集合公共查询
        /// </summary> 
        /// <returns>返回集合记数器</returns>
        protected IEnumerator<T> GetEnumeratorCommon<T>() where T : new()
        {
            // A null list gives a null enumerator, not an empty one.
            var rList = ToListCommon<T>();
            if (rList != null)
                return rList.GetEnumerator();
            else
                return null;

        }
        /// <summary>
        /// 使用列表公共查询
        /// </summary>
        /// <returns>返回泛型列表</returns>
        protected List<T> ToListCommon<T>() where T : new()
        {
            // The given entity runs directly, whatever its place in the queue. If it is also
            // queued, the base ExecuteQuery removes it from the queue.
            System.Data.DataTable dataTable = ((_IDbExecute)dbMapper).ExecuteQuery(dbSQL);
            if (dataTable != null)
            {
                List<T> rList = new List<T>();
                Type type = typeof(T);

                // Each PropertyProxy in proxy.DicPropertys supplies the property and setter used
                // for mapping below.
                TypeProxy proxy = TypeProxy.Type2Proxy(type);
                string tableName = type.Name;
                IDbTableNaming dbNaming;
                T item;
                string columnName;

                // A throwaway instance is created once, only to read DBTableName when T implements
                // IDbTableNaming. Otherwise the type name is used.
                dbNaming = new T() as IDbTableNaming;
                if (dbNaming != null)
                    tableName = dbNaming.DBTableName;
                foreach (System.Data.DataRow r in dataTable.Rows)
                {
                    item = new T();
                    foreach (PropertyProxy dbProperty in proxy.DicPropertys.Values)
                    {
                        columnName = dbProperty.Property.Name;
                        // For example, T named User with property Name and no "Name" column falls
                        // back to the column "User#Name". If neither column exists, the property
                        // keeps its default.
                        if (!dataTable.Columns.Contains(columnName))
                            columnName = string.Format("{0}{1}{2}", tableName, DbMapper.CHAR_TABLE_PARAM_IDENTY, columnName);
                        if (dataTable.Columns.Contains(columnName))
                        {
                            // A DataRow returns DBNull.Value, not null, for a database null, so
                            // both are skipped.
                            if (r[columnName] != null && r[columnName] != DBNull.Value)
                                EmitHelper.EmitSetter(dbProperty.Setter, dbProperty.Property, item, r[columnName]);
                        }
                    }
                    // A row is added even when no column matched, which gives a T with default
                    // values.
                    rList.Add(item);
                }
                return rList;
            }
            return null;
        }
        /// <summary>
        /// 使用公共集合公共查询
        /// </summary> 
        /// <returns>返回集合记数器</returns>
        protected System.Collections.IEnumerator GetEnumeratorCommon()
        {
            // This returns DataRow objects without mapping them, and it does not check for a null
            // table.
            System.Data.DataTable dataTable = ((_IDbExecute)dbMapper).ExecuteQuery(dbSQL);
            return dataTable.Rows.GetEnumerator();
        }
    }

}
