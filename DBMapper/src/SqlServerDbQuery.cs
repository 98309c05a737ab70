/*
 * Builds and runs a SQL Server query over rows mapped to T, keeping the statement in the mutable
 * dbSQL and the executor in dbMapper, both held by the base class. OrderBy only records the sort
 * field and direction. Each read (First, ToList, enumeration, ToTable) calls SortedInject to add
 * the ORDER BY just before running the statement through the internal executor. Skip, Take and
 * OrderBy restore the unsorted statement and wrap it in a new outer SELECT with copied parameters.
 * They return a fresh query carrying the sort settings and inline types, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace DBMapper
{
    public class SqlServerDbQuery<T> : DbQueryPrivder, IDbQuery<T>
        where T : new()
    {
        /// <summary>
        /// Accepts only word characters, dots and square brackets. For example "o.[Name]" passes
        /// while "Name DESC" or "Name, Id" is refused, since the field is formatted straight into
        /// the SQL text.
        /// </summary>
        private static readonly Regex SortFieldPattern = new Regex(@"^[\w\.\[\]]+$");

        /// <summary>
        /// Extra types that ToList&lt;TReturn&gt; and GetEnumerator&lt;TReturn&gt; accept besides
        /// T; null when the query is built with the first constructor.
        /// </summary>
        private List<Type> lstInlineTypes = null;

        /// <summary>
        /// Null or empty means unsorted: reads run the statement as it is, and Skip and Take throw.
        /// </summary>
        private string _SortField = null;
        private string _SortOrder = null;
        public string SortField { get { return _SortField; } }
        public string SortOrder { get { return _SortOrder; } }

        internal SqlServerDbQuery(SqlServerDbMapper aMapper,SqlServerSQLEntity aSql)
            :base(aMapper,aSql)
        {

        }

        internal SqlServerDbQuery(SqlServerDbMapper aMapper, SqlServerSQLEntity aSql,params Type[] inlineTypes)
            : base(aMapper, aSql)
        {
            lstInlineTypes = new List<Type>();
            lstInlineTypes.AddRange(inlineTypes);
        }

        public T First
        {
            get
            {
                SortedInject();

                Dictionary<string, object> dicRes = (dbMapper as _IDbExecute).ExecuteReader(dbSQL);

                Type aType = typeof(T);
                TypeProxy typeProx = TypeProxy.Type2Proxy(aType);

                // A reference type gets a fresh instance; for a value type default(T) is not null,
                // so the zeroed value is used.
                T aEntity = default(T) == null ? new T() : default(T);

                foreach (PropertyProxy prop in typeProx.DicPropertys.Values)
                {
                    // Only columns whose names match a property and whose values are neither null nor
                    // DBNull are set; other properties keep their defaults.
                    if (dicRes.ContainsKey(prop.Property.Name))
                        if (dicRes[prop.Property.Name] != null && dicRes[prop.Property.Name] != DBNull.Value)
                            EmitHelper.EmitSetter(prop.Setter, prop.Property, aEntity, dicRes[prop.Property.Name]);
                }

                return aEntity;
            }
        }

        public List<TReturn> ToList<TReturn>()
            where TReturn : new()
        {
            // Reading rows as another type is allowed only for T itself or a type given to the
            // second constructor, and the check runs before any SQL.
            if (typeof(TReturn) != typeof(T))
                if (lstInlineTypes == null || !lstInlineTypes.Contains(typeof(TReturn)))
                    throw new InvalidCastException("目标类型不包括在查询类型中");           
            SortedInject();
            return ToListCommon<TReturn>();
        }

        public IEnumerator<TReturn> GetEnumerator<TReturn>()
            where TReturn : new()
        {
            if (typeof(TReturn) != typeof(T))
                if (lstInlineTypes == null || !lstInlineTypes.Contains(typeof(TReturn)))
                    throw new InvalidCastException("目标类型不包括在查询类型中");
            SortedInject();
            return GetEnumeratorCommon<TReturn>();
        }

        public IEnumerator<T> GetEnumerator()
        {
            SortedInject();
            return GetEnumeratorCommon<T>();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            SortedInject();
            return GetEnumeratorCommon();
        }

        public List<T> ToList()
        {
            SortedInject();
            return ToListCommon<T>();
        }

        public int Count
        {
            get
            {
                SqlServerDbMapper db = (SqlServerDbMapper)dbMapper;
                // This puts the unsorted statement back into dbSQL itself, not only for this
                // count; the next read re-applies the sort through SortedInject.
                dbSQL = _UnsortedSQL ?? dbSQL;

                // Copying into SqlParameter[] requires every parameter to be a SqlParameter, else
                // ArrayTypeMismatchException; the array holds the same parameter objects, not
                // clones.
                SqlParameter[] parameterBuilder = new SqlParameter[dbSQL.Parameters.Count];
                dbSQL.Parameters.CopyTo(parameterBuilder, 0);

                ISQLEntity aSQL = new SqlServerSQLEntity(string.Format("SELECT COUNT(*) FROM ({0}) TABLE_COUNT", dbSQL.SQL), SQLType.Select, parameterBuilder);

                // A null scalar gives -1. A non-null value that does not parse gives 0, since
                // TryParse sets its output to 0 on failure. A scalar of 42 gives 42.
                string sCount = ((_IDbExecute)db).ExecuteScalar(aSQL)?.ToString() ?? (-1).ToString();
                int iCount = -1;
                int.TryParse(sCount, out iCount);

                return iCount;
            }
        }

        public DataTable ToTable()
        {
            SortedInject();
            return ((_IDbExecute)dbMapper).ExecuteQuery(dbSQL);
        }
        
        /// <summary>
        /// dbSQL as it was before SortedInject first wrapped it.
        /// </summary>
        private ISQLEntity _UnsortedSQL = null;

        /// <summary>
        /// Replaces dbSQL with a sorted wrapper of the unsorted statement, so calling it twice
        /// still wraps once; Count, Skip, Take and OrderBy put the unsorted one back first, as
        /// SQL Server refuses an ORDER BY in a subquery.
        /// </summary>
        protected void SortedInject()
        {
            if (!string.IsNullOrEmpty(_SortField))
            {
                _UnsortedSQL = _UnsortedSQL ?? dbSQL;
                SqlParameter[] parameterBuilder = new SqlParameter[_UnsortedSQL.Parameters.Count];
                _UnsortedSQL.Parameters.CopyTo(parameterBuilder, 0);

                dbSQL = new SqlServerSQLEntity(string.Format("SELECT * from ({0}) TABLE_FIRST_1 order by {1} {2}", _UnsortedSQL.SQL, _SortField, _SortOrder), SQLType.Select, parameterBuilder);
            }
        }

        private static int _Identity = 0;
        private int Identity
        {
            get
            {
                int aIde = System.Threading.Interlocked.Increment(ref _Identity);
                return aIde < 999999999 ? aIde : System.Threading.Interlocked.Exchange(ref _Identity, 1);
            }
        }

        public IDbQuery<T> Skip(int index)
        {
            if (string.IsNullOrEmpty(_SortField))
                throw new ApplicationException("need set order filed");

            SqlServerDbMapper db = (SqlServerDbMapper)dbMapper;
            dbSQL = _UnsortedSQL ?? dbSQL;

            SqlParameter[] parameterBuilder = new SqlParameter[dbSQL.Parameters.Count];
            dbSQL.Parameters.CopyTo(parameterBuilder, 0);

            // Numbers the rows by the sort field and keeps those numbered above index. Skip(20)
            // returns row 21 onward, and each row gains a DB_MAPPER_ROWNUM column;
            // Skip(20).Take(10) yields rows 21 to 30.
            SqlServerSQLEntity aSQL = new SqlServerSQLEntity(string.Format("SELECT * FROM (SELECT TABLE_1.*,ROW_NUMBER() OVER(order by {2} {3}) DB_MAPPER_ROWNUM FROM ({0}) TABLE_1) TABLE_2 where TABLE_2.DB_MAPPER_ROWNUM>{1}", dbSQL.SQL,index,_SortField,_SortOrder), SQLType.Select, parameterBuilder);
            // The derived query inherits the inline types and sort settings, so a chained Skip or
            // Take still has its sort field.
            SqlServerDbQuery<T> aApply = lstInlineTypes == null ? new SqlServerDbQuery<T>(db, aSQL) : new SqlServerDbQuery<T>(db, aSQL, lstInlineTypes.ToArray());
            aApply._SortField = _SortField;
            aApply._SortOrder = _SortOrder;

            return aApply;
        }

        public IDbQuery<T> Take(int count)
        {
            if (string.IsNullOrEmpty(_SortField))
                throw new ApplicationException("need set order filed");
            SqlServerDbMapper db = (SqlServerDbMapper)dbMapper;
            dbSQL = _UnsortedSQL ?? dbSQL;

            SqlParameter[] parameterBuilder = new SqlParameter[dbSQL.Parameters.Count];
            dbSQL.Parameters.CopyTo(parameterBuilder, 0);

            // TOP takes the first rows of the inner query in the sort field's order.
            SqlServerSQLEntity aSQL = new SqlServerSQLEntity(string.Format("SELECT TOP {1} * FROM ({0}) TABLE_3 ORDER BY {2} {3}", dbSQL.SQL, count, _SortField, _SortOrder), SQLType.Select, parameterBuilder);
            // Because this statement has TOP, its inner ORDER BY stays legal when SortedInject,
            // Count, Skip or Take later wrap it in a derived table.
            SqlServerDbQuery<T> aApply = lstInlineTypes == null ? new SqlServerDbQuery<T>(db, aSQL) : new SqlServerDbQuery<T>(db, aSQL, lstInlineTypes.ToArray());
            aApply._SortField = _SortField;
            aApply._SortOrder = _SortOrder;

            return aApply;
        }

        public IDbQuery<T> OrderBy(string name, bool direct)
        {
            // A null or empty name skips the check and clears the sort. Reads then run unsorted,
            // and Skip and Take throw.
            if (!string.IsNullOrEmpty(name) && !SortFieldPattern.IsMatch(name))
                throw new ArgumentException("invalid order field", "name");

            SqlServerDbMapper db = (SqlServerDbMapper)dbMapper;
            dbSQL = _UnsortedSQL ?? dbSQL;
            
            SqlParameter[] parameterBuilder = new SqlParameter[dbSQL.Parameters.Count];
            dbSQL.Parameters.CopyTo(parameterBuilder, 0);

            // This query's own sort fields change too, so its later reads are sorted as well, not
            // only those of the returned query.
            _SortField = name;
            _SortOrder = direct ? "ASC" : "DESC";

            // The wrapper carries no ORDER BY; the sort is added only when a read calls
            // SortedInject.
            SqlServerSQLEntity aSQL = new SqlServerSQLEntity(string.Format("SELECT * FROM ({0}) TABLE_4", dbSQL.SQL,name,_SortOrder), SQLType.Select, parameterBuilder);
            SqlServerDbQuery<T> aApply = lstInlineTypes == null ? new SqlServerDbQuery<T>(db, aSQL) : new SqlServerDbQuery<T>(db, aSQL, lstInlineTypes.ToArray());
            aApply._SortField = _SortField;
            aApply._SortOrder = _SortOrder;

            return aApply;
        }
    }
}
