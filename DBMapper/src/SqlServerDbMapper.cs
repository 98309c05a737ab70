/*
 * Turns SQL text and entity objects into parameterized SQL Server commands. Insert, Update, Delete
 * and both Action overloads add the result to the inherited dbSQLs list, while the Query overloads
 * wrap it in a SqlServerDbQuery. A static table maps each CLR property type to a SqlDbType, and
 * each of the three parameter factories here reads its type from that table and sends a null value
 * as DBNull. Insert, Update and Delete give AddOneParameter to SqlBuilder, which uses it to build
 * the column, value and where text. Action and Query go through DefineCommandSQL with an
 * AddOneDbParameter callback.
 */
using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace DBMapper
{
    public class SqlServerDbMapper : DbMapperPrivder, IDbMapper
    {
        /// <summary>
        /// Lookups use a property's exact declared type, so int and int? each need their own key. A
        /// type not listed here, such as an enum or TimeSpan, makes the indexer throw
        /// KeyNotFoundException when a parameter is built for it.
        /// </summary>
        private static Dictionary<Type, SqlDbType> typeMap = new Dictionary<Type, SqlDbType>();

        static SqlServerDbMapper()
        {
            typeMap[typeof(Byte)] = SqlDbType.TinyInt;
            // Each unsigned type shares the SqlDbType of the signed type of the same width, so
            // UInt16 and Int16 both map to SmallInt.
            typeMap[typeof(SByte)] = SqlDbType.TinyInt;
            typeMap[typeof(Int16)] = SqlDbType.SmallInt;
            typeMap[typeof(UInt16)] = SqlDbType.SmallInt;
            typeMap[typeof(Int32)] = SqlDbType.Int;
            typeMap[typeof(UInt32)] = SqlDbType.Int;
            typeMap[typeof(Int64)] = SqlDbType.BigInt;
            typeMap[typeof(UInt64)] = SqlDbType.BigInt;
            // SQL Server's real is the 4-byte type and float the 8-byte one.
            typeMap[typeof(Single)] = SqlDbType.Real;
            typeMap[typeof(Double)] = SqlDbType.Float;//float
            typeMap[typeof(Decimal)] = SqlDbType.Decimal;
            typeMap[typeof(Boolean)] = SqlDbType.Bit;
            typeMap[typeof(String)] = SqlDbType.VarChar;
            // Char is stored as its code in an Int, which holds every char.
            typeMap[typeof(Char)] = SqlDbType.Int;
            typeMap[typeof(Guid)] = SqlDbType.UniqueIdentifier;
            typeMap[typeof(DateTime)] = SqlDbType.DateTime;
            typeMap[typeof(Byte[])] = SqlDbType.Binary;
            // These entries repeat the ones above because typeof(int?) is Nullable<int>, a
            // different key from typeof(int).
            typeMap[typeof(Byte?)] = SqlDbType.TinyInt;
            typeMap[typeof(SByte?)] = SqlDbType.TinyInt;
            typeMap[typeof(Int16?)] = SqlDbType.SmallInt;
            typeMap[typeof(UInt16?)] = SqlDbType.SmallInt;
            typeMap[typeof(Int32?)] = SqlDbType.Int;
            typeMap[typeof(UInt32?)] = SqlDbType.Int;
            typeMap[typeof(Int64?)] = SqlDbType.BigInt;
            typeMap[typeof(UInt64?)] = SqlDbType.BigInt;
            typeMap[typeof(Single?)] = SqlDbType.Real;
            typeMap[typeof(Double?)] = SqlDbType.Float;//float
            typeMap[typeof(Decimal?)] = SqlDbType.Decimal;
            typeMap[typeof(Boolean?)] = SqlDbType.Bit;
            typeMap[typeof(Char?)] = SqlDbType.Int;
            typeMap[typeof(Guid?)] = SqlDbType.UniqueIdentifier;
            typeMap[typeof(DateTime?)] = SqlDbType.DateTime;
            // Object maps to Variant, which is the key found for properties declared as object.
            typeMap[typeof(Object)] = SqlDbType.Variant;
        }

        private SqlParameter AddOneParameter<T>(SQLType type, PropertyProxy property, Object oValue, StringBuilder fields, StringBuilder parameters, StringBuilder wheres, T entity)
        {
            Object value = property.Getter(entity);
            if (type == SQLType.Insert)
            {
                // An empty builder means this is the first property, so no leading comma is
                // written.
                if (fields.Length == 0)
                {
                    fields.Append(property.Property.Name);
                    parameters.Append(String.Format("@{0}", property.Property.Name));
                }
                else
                {
                    fields.Append(String.Format(",{0}", property.Property.Name));
                    parameters.Append(String.Format(",@{0}", property.Property.Name));
                }
            }
            else if (type == SQLType.Update)
            {
                // Key properties become the WHERE conditions joined by " and ", and all other
                // properties become the SET list.
                if (property.IsPrimaryKey)
                {
                    if (wheres.Length == 0)
                    {
                        wheres.Append(string.Format("{0}=@{1}", property.Property.Name, property.Property.Name));
                    }
                    else
                    {
                        wheres.Append(String.Format(" and {0}=@{1}", property.Property.Name, property.Property.Name));
                    }
                }
                else
                {
                    if (fields.Length == 0)
                    {
                        fields.Append(String.Format("{0}=@{1}", property.Property.Name, property.Property.Name));
                    }
                    else
                    {
                        fields.Append(String.Format(",{0}=@{1}", property.Property.Name, property.Property.Name));
                    }
                }
            }
            else if (type == SQLType.Delete)
            {
                // Every property passed in here becomes an equality condition, whether or not it
                // is a key. SqlBuilder decides which properties arrive.
                if (wheres.Length == 0)
                {
                    wheres.Append(String.Format("{0}=@{1}", property.Property.Name, property.Property.Name));
                }
                else
                {
                    wheres.Append(String.Format(" and {0}=@{1}", property.Property.Name, property.Property.Name));
                }
            }
            else
            {
                // Select, StoreProc and any other type are rejected before a parameter is created.
                throw new Exception("error sqltype");
            }
            SqlParameter svalue = new SqlParameter();
            svalue.ParameterName = property.Property.Name;
            svalue.Direction = ParameterDirection.Input;
            // The value is read from the entity itself; the oValue argument is not used for the
            // parameter. A null goes as DBNull, since a null value leaves the parameter unset.
            svalue.SqlValue = value ?? DBNull.Value;
            // The type lookup runs after the text has been appended, so an unmapped property type
            // throws with the builders already extended.
            svalue.SqlDbType = typeMap[property.Property.PropertyType];
            return svalue;
        }

        /// <summary>
        /// The entity is created as Select whatever type is passed. The type, the (Type, object)
        /// pairs and AddOneDbParameter are handed to SqlBuilder, which uses them to add parameters
        /// to the entity.
        /// </summary>
        private SqlServerSQLEntity DefineCommandSQL(String sql, SQLType type, params KeyValuePair<Type, Object>[] entitys)
        {
            SqlServerSQLEntity entity = new SqlServerSQLEntity(sql, SQLType.Select);
            SqlBuilder.DefineCommandSQL(entity, AddOneDbParameter, sql, type, entitys);
            return entity;
        }

        /// <summary>
        /// 定义SQL命令
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="entity">SQL参数的值</param>
        /// <param name="type"></param>
        /// <returns></returns>
        private SqlServerSQLEntity DefineCommandSQL<T>(String sql, T entity, SQLType type)
        {
            // Unlike the overload above, the entity keeps the caller's SQLType, and parameters
            // come from the generic AddOneDbParameter<T>.
            SqlServerSQLEntity aEntity = new SqlServerSQLEntity(sql, type);
            SqlBuilder.DefineCommandSQL<T>(sql, entity, type, aEntity, AddOneDbParameter<T>);
            return aEntity;
        }

        /// <summary>
        /// Reads the property value from the object passed as value. The SqlDbType comes from the
        /// property's declared type, not from the runtime type of the value.
        /// </summary>
        private DbParameter AddOneDbParameter(String name, ParameterDirection direct, PropertyProxy aProperty, Type aType, Object value)
        {
            SqlParameter sp = new SqlParameter();
            sp.ParameterName = name;
            sp.Direction = direct;
            sp.SqlDbType = typeMap[aProperty.Property.PropertyType];
            sp.SqlValue = aProperty.Getter(value) ?? DBNull.Value;
            return sp;
        }

        /// <summary>
        /// Builds an Input parameter from the property of the typed entity, with null sent as
        /// DBNull and the SqlDbType taken from typeMap.
        /// </summary>
        private DbParameter AddOneDbParameter<T>(String name, ParameterDirection direct, Type entType, PropertyProxy aProperty, T entity)
        {
            SqlParameter sp = new SqlParameter();
            sp.ParameterName = name;
            sp.Direction = ParameterDirection.Input;
            sp.SqlDbType = typeMap[aProperty.Property.PropertyType];
            sp.SqlValue = aProperty.Getter(entity) ?? DBNull.Value;
            return sp;
        }

        public IDbQuery<T> Query<T>(string sql, object entity) where T : class, new()
        {
            // The runtime type is used, so the properties of a derived class are visible. A null
            // entity is paired with typeof(object).
            Type aType = entity != null ? entity.GetType() : typeof(object);
            // The SQLType passed here only selects how parameters are bound; DefineCommandSQL
            // makes the statement a Select.
            return new SqlServerDbQuery<T>(this, DefineCommandSQL(sql, SQLType.Insert, new KeyValuePair<Type, object>(aType, entity)), typeof(T));
        }
        /// <summary>
        /// InitConnection runs first, and only then are the connection string and timeout set on
        /// _DbConnection and _DbCommand.
        /// </summary>
        public override void Connection(String connString)
        {
            InitConnection(DbMapper.PROVIDER_SQLSERVER);
            _DbConnection.ConnectionString = connString;
            // CommandTimeout is in seconds, so 30000 allows a command to run for 500 minutes.
            _DbCommand.CommandTimeout = 30000;
        }

        /// <summary>
        /// Unlike the object overload, the entity is paired with its compile-time type T, not with
        /// its runtime type.
        /// </summary>
        public IDbQuery<T> Query<T>(string sql, T entity) where T : class, new()
        {
            return new SqlServerDbQuery<T>(this, DefineCommandSQL(sql, SQLType.Insert, new KeyValuePair<Type, Object>(typeof(T), entity)), typeof(T));
        }

        /// <summary>
        /// Each entity is paired with its own type argument in order, and the same type list
        /// follows the SQL entity into SqlServerDbQuery with the result type T first.
        /// </summary>
        public IDbQuery<T> Query<T, T1>(string sql, T entity, T1 entity1)
            where T : class, new()
            where T1 : class, new()
        {
            return new SqlServerDbQuery<T>(this, DefineCommandSQL(sql, SQLType.Insert, new KeyValuePair<Type, Object>(typeof(T), entity), new KeyValuePair<Type, object>(typeof(T1), entity1)), typeof(T), typeof(T1));
        }

        public IDbQuery<T> Query<T, T1, T2>(string sql, T entity, T1 entity1, T2 entity2)
            where T : class, new()
            where T1 : class, new()
            where T2 : class, new()
        {
            return new SqlServerDbQuery<T>(this, DefineCommandSQL(sql, SQLType.Insert, new KeyValuePair<Type, Object>(typeof(T), entity), new KeyValuePair<Type, object>(typeof(T1), entity1), new KeyValuePair<Type, object>(typeof(T2), entity2)), typeof(T), typeof(T1), typeof(T2));
        }

        public IDbQuery<T> Query<T, T1, T2, T3>(string sql, T entity, T1 entity1, T2 entity2, T3 entity3)
            where T : class, new()
            where T1 : class, new()
            where T2 : class, new()
            where T3 : class, new()
        {
            return new SqlServerDbQuery<T>(this, DefineCommandSQL(sql, SQLType.Insert, new KeyValuePair<Type, Object>(typeof(T), entity), new KeyValuePair<Type, object>(typeof(T1), entity1), new KeyValuePair<Type, object>(typeof(T2), entity2), new KeyValuePair<Type, object>(typeof(T3), entity3)), typeof(T), typeof(T1), typeof(T2), typeof(T3));
        }

        public IDbQuery<T> Query<T, T1, T2, T3, T4>(string sql, T entity, T1 entity1, T2 entity2, T3 entity3, T4 entity4)
            where T : class, new()
            where T1 : class, new()
            where T2 : class, new()
            where T3 : class, new()
            where T4 : class, new()
        {
            return new SqlServerDbQuery<T>(this, DefineCommandSQL(sql, SQLType.Insert, new KeyValuePair<Type, Object>(typeof(T), entity), new KeyValuePair<Type, object>(typeof(T1), entity1), new KeyValuePair<Type, object>(typeof(T2), entity2), new KeyValuePair<Type, object>(typeof(T3), entity3), new KeyValuePair<Type, object>(typeof(T4), entity4)), typeof(T), typeof(T1), typeof(T2), typeof(T3), typeof(T4));
        }

        public IDbQuery<T> Query<T, T1, T2, T3, T4, T5>(string sql, T entity, T1 entity1, T2 entity2, T3 entity3, T4 entity4, T5 entity5)
            where T : class, new()
            where T1 : class, new()
            where T2 : class, new()
            where T3 : class, new()
            where T4 : class, new()
            where T5 : class, new()
        {
            return new SqlServerDbQuery<T>(this, DefineCommandSQL(sql, SQLType.Insert, new KeyValuePair<Type, Object>(typeof(T), entity), new KeyValuePair<Type, object>(typeof(T1), entity1), new KeyValuePair<Type, object>(typeof(T2), entity2), new KeyValuePair<Type, object>(typeof(T3), entity3), new KeyValuePair<Type, object>(typeof(T4), entity4), new KeyValuePair<Type, object>(typeof(T5), entity5)), typeof(T), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5));
        }
        /// <summary>
        /// Largest overload, with seven entity and type pairs. It follows the same pattern as the
        /// ones above it.
        /// </summary>
        public IDbQuery<T> Query<T, T1, T2, T3, T4, T5, T6>(string sql, T entity, T1 entity1, T2 entity2, T3 entity3, T4 entity4, T5 entity5, T6 entity6)
            where T : class, new()
            where T1 : class, new()
            where T2 : class, new()
            where T3 : class, new()
            where T4 : class, new()
            where T5 : class, new()
            where T6 : class, new()
        {
            return new SqlServerDbQuery<T>(this, DefineCommandSQL(sql, SQLType.Insert, new KeyValuePair<Type, Object>(typeof(T), entity), new KeyValuePair<Type, object>(typeof(T1), entity1), new KeyValuePair<Type, object>(typeof(T2), entity2), new KeyValuePair<Type, object>(typeof(T3), entity3), new KeyValuePair<Type, object>(typeof(T4), entity4), new KeyValuePair<Type, object>(typeof(T5), entity5), new KeyValuePair<Type, object>(typeof(T6), entity6)), typeof(T), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6));
        }

        public void Action<T>(string sql, T entity)
        {
            // Text that starts with none of the four keywords keeps Insert as its type.
            SQLType type = SQLType.Insert;
            // Only leading spaces are removed before the test, so text that starts with a tab or
            // newline falls back to Insert. The untrimmed sql is what gets passed on.
            String sqlstr = sql.TrimStart(' ').ToUpper();
            if (sqlstr.StartsWith("INSERT"))
            {
                type = SQLType.Insert;
            }
            else if (sqlstr.StartsWith("UPDATE"))
            {
                type = SQLType.Update;
            }
            else if (sqlstr.StartsWith("DELETE"))
            {
                type = SQLType.Delete;
            }
            else if (sqlstr.StartsWith("SELECT"))
            {
                type = SQLType.Select;
            }
            // The statement is only added to dbSQLs here. It is not run.
            dbSQLs.Add(DefineCommandSQL<T>(sql, entity, type));
        }

        public void Action(string sql, IDbDynParameters parameters)
        {
            // The parameters must be SqlServerDynParameters.
            SqlServerDynParameters tmpParameters = parameters as SqlServerDynParameters;
            // The upper-cased copy is only tested; the left-trimmed original is queued.
            String tsql = sql.TrimStart(' ');
            String sqlstr = tsql.ToUpper();
            // StoreProc is also the result for text that starts with neither "@" nor INSERT,
            // UPDATE, DELETE or SELECT.
            SQLType type = SQLType.StoreProc;
            // This check runs after trimming and throws for a null argument or any other
            // IDbDynParameters implementation.
            if (tmpParameters == null) throw new ApplicationException("arguments type cast exception");
            // The current values are copied into a new array of Count elements, so parameters
            // added to tmpParameters later are not part of this command. The SqlParameter objects
            // themselves are shared.
            SqlParameter[] sqlp = new SqlParameter[tmpParameters.Count];
            tmpParameters.Values.CopyTo(sqlp, 0);
            // A leading "@" marks a stored procedure name. The marker is stripped, so "@GetUser"
            // is queued as "GetUser" with type StoreProc.
            if (sqlstr.StartsWith("@"))
            {
                tsql = tsql.Substring(1, tsql.Length - 1);
                type = SQLType.StoreProc;
            }
            else
            {
                //insert语句
                if (sqlstr.StartsWith("INSERT"))
                {
                    type = SQLType.Insert;
                }
                //update语句
                else if (sqlstr.StartsWith("UPDATE"))
                {
                    type = SQLType.Update;
                }
                //delete语句
                else if (sqlstr.StartsWith("DELETE"))
                {
                    type = SQLType.Delete;
                }
                //select语句
                else if (sqlstr.StartsWith("SELECT"))
                {
                    type = SQLType.Select;
                }
            }
            // The queued text is the left-trimmed sql, minus the "@" marker in the stored
            // procedure case, together with the copied parameter array.
            dbSQLs.Add(new SqlServerSQLEntity(tsql, type, sqlp));
        }

        /// <summary>
        /// SqlBuilder calls AddOneParameter&lt;T&gt; with SQLType.Insert, which builds the column
        /// list and the matching "@" value list.
        /// </summary>
        public void Insert<T>(T entity)
        {
            dbSQLs.Add(SqlBuilder.DefineCommandSQL<T, SqlParameter>(entity, SQLType.Insert, AddOneParameter<T>));
        }

        public void Update<T>(T entity)
        {
            // With SQLType.Update, key properties form the WHERE clause and all others form the
            // SET list.
            dbSQLs.Add(SqlBuilder.DefineCommandSQL<T, SqlParameter>(entity, SQLType.Update, AddOneParameter<T>));
        }

        public void Delete<T>(T entity)
        {
            // With SQLType.Delete, each property SqlBuilder supplies becomes an equality condition
            // in the WHERE clause.
            dbSQLs.Add(SqlBuilder.DefineCommandSQL<T, SqlParameter>(entity, SQLType.Delete, AddOneParameter<T>));
        }
    }
}
