/*
 * Maps entity objects and raw SQL onto Oracle commands and queues them in the inherited dbSQLs
 * list instead of running them, using the System.Data.OracleClient provider. Insert, Update,
 * Delete and both Action overloads each append one command entity. The Query overloads wrap a
 * Select command in an OracleDbQuery bound to this mapper. SqlBuilder produces the SQL text and
 * calls back into the AddOne... methods here to turn property values into OracleParameters, each
 * typed through the shared static typeMap. Connection stores the connection string and copies the
 * command timeout onto the inherited connection and command objects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;

namespace DBMapper
{
    /// <summary>
    /// Oracle数据库操作类
    /// </summary>
    public class OracleDbMapper:DbMapperPrivder,IDbMapper
    {
        /// <summary>
        /// Maps a CLR property type to an Oracle parameter type, keyed by exact type, so int and
        /// int? need separate entries. Every parameter builder here looks up a property's declared
        /// type with the indexer, so a type without an entry, such as an enum or TimeSpan, throws
        /// KeyNotFoundException when its parameter is built. Integer, floating, decimal and bool
        /// types bind as Number; string, char and Guid as VarChar; byte[] and object as Blob.
        /// </summary>
        static Dictionary<Type, OracleType> typeMap;
        /// <summary>
        /// Fills the table once, before the class is first used; afterwards it is only read, so all
        /// instances share the same entries.
        /// </summary>
        static OracleDbMapper()
        {
            typeMap = new Dictionary<Type, OracleType>();
            typeMap[typeof(byte)] = OracleType.Number;
            typeMap[typeof(sbyte)] = OracleType.Number;
            typeMap[typeof(short)] = OracleType.Number;
            typeMap[typeof(ushort)] = OracleType.Number;
            typeMap[typeof(int)] = OracleType.Number;
            typeMap[typeof(uint)] = OracleType.Number;
            typeMap[typeof(long)] = OracleType.Number;
            typeMap[typeof(ulong)] = OracleType.Number;
            typeMap[typeof(float)] = OracleType.Number;
            typeMap[typeof(double)] = OracleType.Number;
            typeMap[typeof(decimal)] = OracleType.Number;
            typeMap[typeof(bool)] = OracleType.Number;
            typeMap[typeof(string)] = OracleType.VarChar;
            typeMap[typeof(char)] = OracleType.VarChar;
            typeMap[typeof(Guid)] = OracleType.VarChar;
            typeMap[typeof(DateTime)] = OracleType.DateTime;
            typeMap[typeof(byte[])] = OracleType.Blob;
            typeMap[typeof(byte?)] = OracleType.Number;
            typeMap[typeof(sbyte?)] = OracleType.Number;
            typeMap[typeof(short?)] = OracleType.Number;
            typeMap[typeof(ushort?)] = OracleType.Number;
            typeMap[typeof(int?)] = OracleType.Number;
            typeMap[typeof(uint?)] = OracleType.Number;
            typeMap[typeof(long?)] = OracleType.Number;
            typeMap[typeof(ulong?)] = OracleType.Number;
            typeMap[typeof(float?)] = OracleType.Number;
            typeMap[typeof(double?)] = OracleType.Number;
            typeMap[typeof(decimal?)] = OracleType.Number;
            typeMap[typeof(bool?)] = OracleType.Number;
            typeMap[typeof(char?)] = OracleType.VarChar;
            typeMap[typeof(Guid?)] = OracleType.VarChar;
            typeMap[typeof(DateTime?)] = OracleType.DateTime;
            typeMap[typeof(System.Object)] = OracleType.Blob;
        }

        /// <summary>
        /// Kept only for Connection, which copies it onto the inherited connection.
        /// </summary>
        string _connString = "";
        /// <summary>
        /// 最大执行时间,默认5分钟
        /// </summary>
        int _maxCmdTimeout = 300;

        public OracleDbMapper() { }

        /// <summary>
        /// The timeout is in seconds and reaches the command only when Connection runs, so it must
        /// be set before that call.
        /// </summary>
        public OracleDbMapper(int maxCmdTimeout)
            : this()
        {
            this._maxCmdTimeout = maxCmdTimeout;
        }

        /// <summary>
        /// Calls InitConnection with the Oracle provider key, then applies the stored string and
        /// the timeout to _DbConnection and _DbCommand; calling it again replaces both values on
        /// the same fields.
        /// </summary>
        public override void Connection(string connString)
        {
            this._connString = connString;
            this.InitConnection(DbMapper.PROVIDER_ORACLE);
            _DbConnection.ConnectionString = _connString;
            _DbCommand.CommandTimeout = _maxCmdTimeout;
        }

        /// <summary>
        /// 添加一个参数
        /// </summary>
        /// <returns></returns>
        OracleParameter AddOneParameter<T>(SQLType type, PropertyProxy property, object oValue,
            StringBuilder fields, StringBuilder parameters,
            StringBuilder wheres, T entity)
        {
            // The value is read once from the property getter; the oValue argument is ignored.
            object value = property.Getter(entity);

            // Each call appends one column to the text fragments that SqlBuilder later joins into
            // a statement, and the Length == 0 tests decide whether a separator goes first. For an
            // Insert over properties Id and Name, fields ends as "Id,Name" and parameters as
            // ":Id,:Name".
            if (type == SQLType.Insert)
            {
                if (fields.Length == 0)
                {
                    fields.Append(property.Property.Name);
                    parameters.Append(string.Format(":{0}", property.Property.Name));
                }
                else
                {
                    fields.Append(string.Format(",{0}", property.Property.Name));
                    parameters.Append(string.Format(",:{0}", property.Property.Name));
                }
            }
            else if (type == SQLType.Update)
            {
                // Update splits by key: for key Id and column Name, wheres becomes "Id=:Id" and
                // fields "Name=:Name". wheres stays empty when no property passed here is a key.
                if (property.IsPrimaryKey)
                {
                    if (wheres.Length == 0)
                    {
                        wheres.Append(string.Format("{0}=:{1}", property.Property.Name, property.Property.Name));
                    }
                    else
                    {
                        wheres.Append(string.Format(" and {0}=:{1}", property.Property.Name, property.Property.Name));
                    }
                }
                else
                {
                    if (fields.Length == 0)
                    {
                        fields.Append(string.Format("{0}=:{1}", property.Property.Name, property.Property.Name));
                    }
                    else
                    {
                        fields.Append(string.Format(",{0}=:{1}", property.Property.Name, property.Property.Name));
                    }
                }
            }
            else if (type == SQLType.Delete)
            {
                // Delete puts every property it is given into the where clause, key or not, joined
                // with " and "; which properties arrive is decided by the caller.
                if (wheres.Length == 0)
                {
                    wheres.Append(string.Format("{0}=:{1}", property.Property.Name, property.Property.Name));
                }
                else
                {
                    wheres.Append(string.Format(" and {0}=:{1}", property.Property.Name, property.Property.Name));
                }
            }
            else
            {
                // Select and StoreProc are rejected, so this callback serves only the three entity
                // commands.
                throw new Exception("error sqltype");
            }

            // 构建sql
            OracleParameter parm = new OracleParameter();

            // The name matches the ":Name" placeholder written above, without the colon.
            parm.ParameterName = property.Property.Name;
            parm.Direction = ParameterDirection.Input;
            // A null is bound as DBNull, a database null; a null value would leave it unset.
            parm.Value = value ?? DBNull.Value;
            // Uses the declared property type, not the runtime type of the value, so a null value
            // still gets a parameter type.
            parm.OracleType = typeMap[property.Property.PropertyType];

            return parm;
        }

        /// <summary>
        /// 安装每个参数生成命令模板,并绑定实体值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql">需要参数化的SQL语句</param>
        /// <param name="entity">实体对象</param>
        /// <param name="type">SQL类型:insert/update/delete/select/procedure</param>
        /// <returns>SQLEntity实体</returns>
        OracleSQLEntity DefineCommandSQL<T>(string sql, T entity, SQLType type)
        {
            // Used by Action<T>: SqlBuilder fills ent from the caller's SQL, calling
            // AddOneDbParameter<T> back to build each parameter from a property of entity.
            OracleSQLEntity ent = new OracleSQLEntity(sql, type);

            SqlBuilder.DefineCommandSQL<T>(sql, entity, type, ent, AddOneDbParameter<T>);

            return ent;
        }

        DbParameter AddOneDbParameter<T>(string name
            , ParameterDirection direct
            , System.Type entType
            , PropertyProxy aProperty
            , T entity)
        {
            // The direct and entType arguments are not used, so every parameter made here is
            // Input, whatever SqlBuilder passes.
            OracleParameter param = new OracleParameter();
            param.ParameterName = name;
            param.Direction = ParameterDirection.Input;
            param.OracleType = typeMap[aProperty.Property.PropertyType];
            param.Value = aProperty.Getter(entity) ?? DBNull.Value;
            return param;
        }

        /// <summary>
        /// 安装每个参数生成命令模板,并绑定实体值
        /// </summary>
        /// <param name="sql">需要参数化的SQL语句</param>
        /// <param name="type">只选择参数的绑定方式,语句总是Select</param>
        /// <param name="entitys">包含类型和实体对象集合</param>
        /// <returns>SQLEntity实体</returns>
        OracleSQLEntity DefineCommandSQL(string sql, SQLType type, params KeyValuePair<Type, Object>[] entitys)
        {
            //===========定义命令============
            OracleSQLEntity ent = new OracleSQLEntity(sql, SQLType.Select);

            // SqlBuilder receives every (type, entity) pair in order and builds each parameter
            // through the non-generic AddOneDbParameter.
            SqlBuilder.DefineCommandSQL(ent, AddOneDbParameter, sql, type, entitys);

            return ent;
        }

        DbParameter AddOneDbParameter(string name
            , ParameterDirection direct
            , PropertyProxy aProperty
            , System.Type aType
            , Object value)
        {
            // Unlike the generic callback, this one keeps the direction SqlBuilder passes and
            // reads the property from value, the entity of the matching pair; aType is not used.
            OracleParameter param = new OracleParameter();
            param.ParameterName = name;
            param.Direction = direct;
            param.OracleType = typeMap[aProperty.Property.PropertyType];
            param.Value = aProperty.Getter(value) ?? DBNull.Value;
            return param;
        }

        #region IDbExecute 成员

        public void Insert<T>(T entity)
        {
            // Only queues the command, so nothing reaches the database in this method; the typed
            // callback AddOneParameter<T> builds the parameters.
            this.dbSQLs.Add(SqlBuilder.DefineCommandSQL<T, OracleParameter>(entity, SQLType.Insert, AddOneParameter<T>));
        }

        public void Update<T>(T entity)
        {
            // Key properties go to the where clause and the rest to the set list, as
            // AddOneParameter splits them.
            this.dbSQLs.Add(SqlBuilder.DefineCommandSQL<T, OracleParameter>(entity, SQLType.Update, AddOneParameter<T>));
        }

        public void Delete<T>(T entity)
        {
            // Every property SqlBuilder hands over becomes an "and" condition of the delete.
            this.dbSQLs.Add(SqlBuilder.DefineCommandSQL<T, OracleParameter>(entity, SQLType.Delete, AddOneParameter<T>));
        }

        public void Action<T>(string sql, T entity)
        {
            // Defaults to Insert, so SQL that starts with none of the four keywords, such as
            // MERGE or a leading comment, is classified as Insert.
            SQLType type = SQLType.Insert;

            // Only spaces are trimmed, so SQL that starts with a tab or a line break matches no
            // keyword and stays Insert. The upper-cased copy serves only for the test, and the
            // original sql is what gets queued.
            string tsql = sql.TrimStart(' ').ToUpper();
            if (tsql.StartsWith("INSERT"))
            {
                type = SQLType.Insert;
            }
            else if (tsql.StartsWith("UPDATE"))
            {
                type = SQLType.Update;
            }
            else if (tsql.StartsWith("DELETE"))
            {
                type = SQLType.Delete;
            }
            else if (tsql.StartsWith("SELECT"))
            {
                type = SQLType.Select;
            }

            dbSQLs.Add(DefineCommandSQL(sql, entity, type));
        }

        public void Action(string sql, IDbDynParameters parameters)
        {
            // Only the Oracle implementation is accepted: any other IDbDynParameters, or null,
            // gives null here and the ApplicationException below, before anything is queued.
            OracleDynParameters par = parameters as OracleDynParameters;

            string tSql = sql.TrimStart(' ');
            string upperSql = tSql.ToUpper();
            SQLType type = SQLType.StoreProc;

            if (par == null)
            { throw new ApplicationException("arguments type cast exception"); }
            // Copies the parameters into a new array in the order par.Values yields them.
            OracleParameter[] dbParams = new OracleParameter[par.Count];
            par.Values.CopyTo(dbParams, 0);

            // A leading "@" marks a stored procedure call. The marker is stripped and the rest is
            // taken as the procedure name. Text that starts with none of "@", INSERT, UPDATE,
            // DELETE or SELECT also stays StoreProc.
            if (upperSql.StartsWith("@"))
            {
                // Drops the first character, the "@": "@PKG.MY_PROC" becomes "PKG.MY_PROC". Case
                // is kept, because only upperSql was upper-cased.
                tSql = tSql.Substring(1, tSql.Length - 1);
                type = SQLType.StoreProc;
            }
            else
            {
                if (upperSql.StartsWith("INSERT"))
                {
                    type = SQLType.Insert;
                }
                else if (upperSql.StartsWith("UPDATE"))
                {
                    type = SQLType.Update;
                }
                else if (upperSql.StartsWith("DELETE"))
                {
                    type = SQLType.Delete;
                }
                else if (upperSql.StartsWith("SELECT"))
                {
                    type = SQLType.Select;
                }
            }

            // Unlike Action<T>, this binds the caller's prepared parameters as they are, with no
            // SqlBuilder step.
            dbSQLs.Add(new OracleSQLEntity(tSql, type, dbParams));
        }

        public IDbQuery<T> Query<T>(string sql, object entity) where T : class ,new()
        {
            // The pair carries the runtime type, so for new { Id = 1 } it is that anonymous type,
            // and a null entity is paired with object. When the argument is statically T, the
            // Query<T>(string, T) overload is chosen instead.
            Type entType = entity != null ? entity.GetType() : typeof(object);
            //实体、数量、类型
            var ent = DefineCommandSQL(sql, SQLType.Insert, new KeyValuePair<Type, Object>(entType, entity));

            // The Type array holds the entity types in the same order as the pairs above, with T
            // first.
            return new OracleDbQuery<T>(this, ent, new Type[] { typeof(T) });
        }

        public IDbQuery<T> Query<T>(string sql, T entity) where T : class,new()
        {
            //实体、数量、类型
            var ent = DefineCommandSQL(sql, SQLType.Insert, new KeyValuePair<Type, Object>(typeof(T), entity));

            // Here the pair uses typeof(T) rather than the runtime type, so a subclass instance is
            // bound as T.
            return new OracleDbQuery<T>(this, ent, new Type[] { typeof(T) });
        }

        public IDbQuery<T> Query<T, T1>(string sql, T entity, T1 entity1)
            where T : class ,new()
            where T1:class ,new()
        {
            //实体、数量、类型
            var ent = DefineCommandSQL(sql, SQLType.Insert
                , new KeyValuePair<Type, Object>(typeof(T), entity)
                , new KeyValuePair<Type, Object>(typeof(T1), entity1));

            // The pairs and the Type array must stay in the same order. Each larger overload adds
            // one entity to the end of both.
            return new OracleDbQuery<T>(this, ent, new Type[] { typeof(T),typeof(T1) });
        }

        public IDbQuery<T> Query<T, T1, T2>(string sql, T entity, T1 entity1, T2 entity2)
            where T : class ,new()
            where T1 : class ,new()
            where T2 : class ,new()
        {
            //实体、数量、类型
            var ent = DefineCommandSQL(sql, SQLType.Insert
                , new KeyValuePair<Type, Object>(typeof(T), entity)
                , new KeyValuePair<Type, Object>(typeof(T1), entity1)
                , new KeyValuePair<Type, Object>(typeof(T2), entity2));

            // Three entities: the pairs and the array list T, T1 and T2 in the same positions.
            return new OracleDbQuery<T>(this, ent, new Type[] { typeof(T), typeof(T1), typeof(T2) });
        }

        public IDbQuery<T> Query<T, T1, T2, T3>(string sql, T entity, T1 entity1, T2 entity2, T3 entity3)
            where T : class ,new()
            where T1 : class ,new()
            where T2 : class ,new()
            where T3 : class ,new()
        {
            //实体、数量、类型
            var ent = DefineCommandSQL(sql, SQLType.Insert
                , new KeyValuePair<Type, Object>(typeof(T), entity)
                , new KeyValuePair<Type, Object>(typeof(T1), entity1)
                , new KeyValuePair<Type, Object>(typeof(T2), entity2)
                , new KeyValuePair<Type, Object>(typeof(T3), entity3));

            // Four entities, ordered as in the smaller overloads.
            return new OracleDbQuery<T>(this, ent, new Type[] { typeof(T), typeof(T1), typeof(T2), typeof(T3) });
        }

        public IDbQuery<T> Query<T, T1, T2, T3, T4>(string sql, T entity, T1 entity1, T2 entity2, T3 entity3, T4 entity4)
            where T : class ,new()
            where T1 : class ,new()
            where T2 : class ,new()
            where T3 : class ,new()
            where T4 : class ,new()
        {
            //实体、数量、类型
            var ent = DefineCommandSQL(sql, SQLType.Insert
                , new KeyValuePair<Type, Object>(typeof(T), entity)
                , new KeyValuePair<Type, Object>(typeof(T1), entity1)
                , new KeyValuePair<Type, Object>(typeof(T2), entity2)
                , new KeyValuePair<Type, Object>(typeof(T3), entity3)
                , new KeyValuePair<Type, Object>(typeof(T4), entity4));

            // Five entities, ordered as in the smaller overloads.
            return new OracleDbQuery<T>(this, ent, new Type[] { typeof(T), typeof(T1), typeof(T2), typeof(T3), typeof(T4) });
        }

        public IDbQuery<T> Query<T, T1, T2, T3, T4, T5>(string sql, T entity, T1 entity1, T2 entity2, T3 entity3, T4 entity4, T5 entity5)
            where T : class ,new()
            where T1 : class ,new()
            where T2 : class ,new()
            where T3 : class ,new()
            where T4 : class ,new()
            where T5 : class ,new()
        {
            //实体、数量、类型
            var ent = DefineCommandSQL(sql, SQLType.Insert
                , new KeyValuePair<Type, Object>(typeof(T), entity)
                , new KeyValuePair<Type, Object>(typeof(T1), entity1)
                , new KeyValuePair<Type, Object>(typeof(T2), entity2)
                , new KeyValuePair<Type, Object>(typeof(T3), entity3)
                , new KeyValuePair<Type, Object>(typeof(T4), entity4)
                , new KeyValuePair<Type, Object>(typeof(T5), entity5));

            // Six entities, ordered as in the smaller overloads.
            return new OracleDbQuery<T>(this, ent, new Type[] { typeof(T), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5) });
        }

        public IDbQuery<T> Query<T, T1, T2, T3, T4, T5, T6>(string sql, T entity, T1 entity1, T2 entity2, T3 entity3, T4 entity4, T5 entity5, T6 entity6)
            where T : class ,new()
            where T1 : class ,new()
            where T2 : class ,new()
            where T3 : class ,new()
            where T4 : class ,new()
            where T5 : class ,new()
            where T6 : class ,new()
        {
            //实体、数量、类型
            var ent = DefineCommandSQL(sql, SQLType.Insert
                , new KeyValuePair<Type, Object>(typeof(T), entity)
                , new KeyValuePair<Type, Object>(typeof(T1), entity1)
                , new KeyValuePair<Type, Object>(typeof(T2), entity2)
                , new KeyValuePair<Type, Object>(typeof(T3), entity3)
                , new KeyValuePair<Type, Object>(typeof(T4), entity4)
                , new KeyValuePair<Type, Object>(typeof(T5), entity5)
                , new KeyValuePair<Type, Object>(typeof(T6), entity6));

            // The largest overload binds seven entities, T through T6; a query needing more has no
            // overload here.
            return new OracleDbQuery<T>(this, ent, new Type[] { typeof(T), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6) });
        }

        #endregion
    }
}
