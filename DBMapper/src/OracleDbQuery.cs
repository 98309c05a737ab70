/*
 * Builds and runs Oracle queries whose rows map onto the type T, using the SQL entity and mapper
 * held by the base class. Skip, Take and OrderBy run nothing themselves. Each wraps the current
 * SQL in an outer SELECT, copies the parameters into a fresh entity and returns a new query with
 * the same inline types, so the source query keeps its own SQL. First, Count, ToTable, ToList and
 * enumeration execute the SQL through the mapper cast to _IDbExecute. The inline types widen which
 * result types the generic ToList and GetEnumerator accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using System.Data.OracleClient;

namespace DBMapper
{
    public class OracleDbQuery<T> : DbQueryPrivder, IDbQuery<T>, IEnumerable<T> where T:new()
    {
        /// <summary>
        /// Each closed generic type T has its own counter, shared by all instances of that type and
        /// read only through Identity.
        /// </summary>
        private static int _Identity = 0;
        /// <summary>
        /// Stays null when the two-argument constructor is used, and then only T itself is accepted
        /// as a result type.
        /// </summary>
        private List<Type> lstInlineTypes;

        /// <summary>
        /// The pattern is anchored, so the whole ORDER BY text may hold only letters, digits,
        /// underscore, dot, dollar, hash, double quote, whitespace and commas.
        /// </summary>
        private static readonly Regex OrderByPattern = new Regex(@"^[A-Za-z0-9_\.\$#""\s,]*$");

        internal OracleDbQuery(OracleDbMapper aMapper, OracleSQLEntity aSql)
            : base(aMapper, aSql)
        {

        }

        internal OracleDbQuery(OracleDbMapper aMapper, OracleSQLEntity aSql,Type[] inlineTypes)
            : base(aMapper, aSql)
        {
            this.lstInlineTypes = new List<Type>();
            // The caller's array is copied into a new list, so later changes to that array do not
            // reach this query.
            this.lstInlineTypes.AddRange(inlineTypes);
        }


        public T First
        {
            get
            {
                // Only one reader row is read into a name-to-value map; properties without a
                // matching column, or with a null or DBNull value, keep their defaults.
                Dictionary<string, object> result = ((_IDbExecute)this.dbMapper).ExecuteReader(this.dbSQL);

                Type t = typeof(T);

                TypeProxy proxy = TypeProxy.Type2Proxy(t);

                T obj = new T();

                foreach (PropertyProxy ap in proxy.DicPropertys.Values)
                {
                    if (result.ContainsKey(ap.Property.Name))
                    {
                        if (result[ap.Property.Name] != null && result[ap.Property.Name] != DBNull.Value)
                            EmitHelper.EmitSetter(ap.Setter, ap.Property, obj, result[ap.Property.Name]);
                    }
                }

                return obj;
            }
        }

        public List<TReturn> ToList<TReturn>() where TReturn : new()
        {
            // T always passes. Any other type must appear in the inline types, or an
            // InvalidCastException is thrown before any SQL runs.
            if (typeof(TReturn) != typeof(T) && (this.lstInlineTypes == null || !this.lstInlineTypes.Contains(typeof(TReturn))))
                throw new InvalidCastException("目标类型不包括在查询类型中");

            return this.ToListCommon<TReturn>();
        }

        public IEnumerator<TReturn> GetEnumerator<TReturn>() where TReturn : new()
        {
            // Applies the same check as ToList<TReturn>, at the moment the enumerator is
            // requested.
            if (typeof(TReturn) != typeof(T) && (this.lstInlineTypes == null || !this.lstInlineTypes.Contains(typeof(TReturn))))
                throw new InvalidCastException("目标类型不包括在查询类型中");

            return this.GetEnumeratorCommon<TReturn>();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.GetEnumeratorCommon<T>();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumeratorCommon();
        }

        public List<T> ToList()
        {
            return this.ToListCommon<T>();
        }

        public int Count
        {
            get
            {
                OracleDbMapper aMapper = (OracleDbMapper)this.dbMapper;

                // Copying into a new array gives the count entity its own parameter list, while
                // the parameter objects themselves stay shared with this query.
                OracleParameter[] paras = new OracleParameter[this.dbSQL.Parameters.Count];

                this.dbSQL.Parameters.CopyTo(paras, 0);
                

                // The query runs as a subquery, e.g. "SELECT a FROM b" becomes "SELECT COUNT(*)
                // FROM (SELECT a FROM b)".
                ISQLEntity aSql = new OracleSQLEntity(string.Format("SELECT COUNT(*) FROM ({0})", this.dbSQL.SQL), SQLType.Select, paras);
                

                // A null scalar becomes -1. The value is then turned to text so that whatever
                // numeric type the provider returns can be parsed.
                string result = (((_IDbExecute)aMapper).ExecuteScalar(aSql) ?? -1).ToString();
                int intResult = -1;

                // TryParse sets intResult to 0 when the text is not an int, so -1 comes back only
                // through the null-scalar path.
                int.TryParse(result, out intResult);

                return intResult;
            }
        }


        /// <summary>
        /// 将查询的结果转为DataTable
        /// </summary>
        /// <returns></returns>
        public System.Data.DataTable ToTable()
        {
            return ((_IDbExecute)this.dbMapper).ExecuteQuery(this.dbSQL);
        }

        private int Identity
        {
            get
            {
                // Interlocked keeps the values distinct across threads, so the ROWNUM alias stays
                // unique when Skip and Take calls nest.
                int i = Interlocked.Increment(ref _Identity);

                // Past 999999999 the counter is reset to 1, and the value held before the reset is
                // returned.
                return i < 999999999 ? i : Interlocked.Exchange(ref _Identity, 1);
            } 
        }

        public IDbQuery<T> Skip(int index)
        {
            OracleDbMapper aMapper = (OracleDbMapper)this.dbMapper;

            OracleParameter[] paras = new OracleParameter[this.dbSQL.Parameters.Count];

            this.dbSQL.Parameters.CopyTo(paras, 0);

            // ROWNUM starts at 1, so Skip(10) keeps the rows numbered 11 onward. The R## alias
            // column stays in the SELECT * output.
            OracleSQLEntity aSql = new OracleSQLEntity(string.Format("SELECT * FROM (SELECT T.*,ROWNUM as R##{2} FROM ({0}) T) WHERE R##{2}>{1}", this.dbSQL.SQL, index,this.Identity), SQLType.Select, paras);

            return this.lstInlineTypes == null ? new OracleDbQuery<T>(aMapper, aSql) :new OracleDbQuery<T>(aMapper,aSql,this.lstInlineTypes.ToArray());
        }

        public IDbQuery<T> Take(int count)
        {
            OracleDbMapper aMapper = (OracleDbMapper)this.dbMapper;

            OracleParameter[] paras = new OracleParameter[this.dbSQL.Parameters.Count];

            this.dbSQL.Parameters.CopyTo(paras, 0);

            // Take(5) keeps the rows numbered 1 to 5. Chained after Skip(10), the outer ROWNUM
            // restarts at 1 over the remaining rows, which gives rows 11 to 15 of the original
            // order.
            OracleSQLEntity aSql = new OracleSQLEntity(string.Format("SELECT * FROM (SELECT T.*,ROWNUM as R##{2} FROM ({0}) T) WHERE R##{2}<={1}", this.dbSQL.SQL, count,this.Identity), SQLType.Select, paras);

            return this.lstInlineTypes == null ? new OracleDbQuery<T>(aMapper, aSql) : new OracleDbQuery<T>(aMapper, aSql, this.lstInlineTypes.ToArray());
        }

        public IDbQuery<T> OrderBy(string name, bool direct)
        {
            // A null name skips the check and is formatted as empty text.
            if (name != null && !OrderByPattern.IsMatch(name))
                throw new ArgumentException("invalid order by column", "name");

            OracleDbMapper aMapper = (OracleDbMapper)this.dbMapper;

            OracleParameter[] paras = new OracleParameter[this.dbSQL.Parameters.Count];

            this.dbSQL.Parameters.CopyTo(paras, 0);

            // When direct is true the sort is ascending; e.g. OrderBy("NAME", false) appends
            // "ORDER BY NAME DESC".
            OracleSQLEntity aSql = new OracleSQLEntity(string.Format("SELECT * FROM ({0}) ORDER BY {1} {2}", this.dbSQL.SQL, name, direct ? "ASC" : "DESC"), SQLType.Select, paras);

            return this.lstInlineTypes == null ? new OracleDbQuery<T>(aMapper, aSql) : new OracleDbQuery<T>(aMapper, aSql, this.lstInlineTypes.ToArray());
        }
    }
}
