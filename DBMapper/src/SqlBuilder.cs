/*
 * Builds parameterized SQL commands from entity objects using the cached accessors of TypeProxy.
 * One overload composes INSERT, UPDATE or DELETE text itself, letting a caller-supplied callback
 * append column, placeholder and condition fragments and create each parameter. The other two take
 * finished SQL text, find each parameter marker in it, resolve the name after the marker to a
 * property of one or several entity types, and add one parameter per match through a callback.
 * Provider-specific parameter syntax and objects stay in the callbacks and in the OracleSQLEntity
 * and SqlServerSQLEntity results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data;
using System.Data.OracleClient;
using System.Data.SqlClient;

namespace DBMapper
{
    public class SqlBuilder
    {
        /// <summary>
        /// The callback receives the three builders and must append to them itself; each parameter
        /// it returns is collected in property order.
        /// </summary>
        public delegate DbParameter AddOneParameterHandler<T>(SQLType type, PropertyProxy property, Object oValue, StringBuilder fields, StringBuilder parameters, StringBuilder wheres, T entity);

        public static ISQLEntity DefineCommandSQL<T, TSQLParam>(T entity, SQLType type, AddOneParameterHandler<T> fnAddOneParameter) where TSQLParam : class
        {
            // The table name comes from this cast, so the entity must implement IDbTableNaming for
            // any SQL to be built.
            IDbTableNaming entityName = entity as IDbTableNaming;

            Type clsEntity = entity.GetType();
            TypeProxy proxy = TypeProxy.Type2Proxy(clsEntity);
            PropertyProxy[] propertys = new PropertyProxy[proxy.DicPropertys.Values.Count];
            proxy.DicPropertys.Values.CopyTo(propertys, 0);

            StringBuilder fieldSql = new StringBuilder();
            StringBuilder parameterSql = new StringBuilder();
            StringBuilder whereSql = new StringBuilder();

            // Element zero is read unconditionally, so the type needs at least one public
            // property; it and the rest pass the same test. A property whose value is null or
            // whose text is empty, such as an empty string, never reaches the callback, so it is
            // neither inserted, updated nor used in a condition.
            PropertyProxy property = propertys[0];
            Object oValue = property.Getter(entity);
            List<TSQLParam> para = new List<TSQLParam>();
            if (oValue != null && !string.IsNullOrEmpty(oValue.ToString()))
            {
                // Cast with as: a returned parameter of a type other than TSQLParam is stored as
                // null.
                para.Add(fnAddOneParameter(type, property, oValue, fieldSql, parameterSql, whereSql, entity) as TSQLParam);
            }
            for (int i = 1, c = propertys.Length; i < c; i++)
            {
                property = propertys[i];
                oValue = property.Getter(entity);
                if (oValue != null && !string.IsNullOrEmpty(oValue.ToString()))
                {
                    para.Add(fnAddOneParameter(type, property, oValue, fieldSql, parameterSql, whereSql, entity) as TSQLParam);
                }
            }

            // Example: with fieldSql NAME, AGE and parameterSql holding the matching placeholders,
            // the text becomes INSERT INTO table (NAME, AGE) VALUES (placeholders). The result
            // class follows TSQLParam; any type other than OracleParameter or SqlParameter gives
            // null.
            if (type == SQLType.Insert)
            {
                if (fieldSql.Length == 0) throw new Exception("error fields");
                if (typeof(TSQLParam) == typeof(OracleParameter))
                {
                    return new OracleSQLEntity(
                        string.Format("INSERT INTO {0} ({1}) VALUES ({2})", entityName.DBTableName, fieldSql.ToString(), parameterSql.ToString()),
                        SQLType.Insert,
                        para.ToArray() as OracleParameter[]);
                }
                else if (typeof(TSQLParam) == typeof(SqlParameter))
                {
                    return new SqlServerSQLEntity(
                        string.Format("INSERT INTO {0} ({1}) VALUES ({2})", entityName.DBTableName, fieldSql.ToString(), parameterSql.ToString()),
                        SQLType.Insert,
                        para.ToArray() as SqlParameter[]);
                }
                else
                {
                    return null;
                }
            }
            else if (type == SQLType.Update)
            {
                if (fieldSql.Length == 0) throw new Exception("error fields");
                // An update needs both SET fragments and a WHERE fragment; which properties feed
                // the WHERE fragment is decided by the callback.
                if (whereSql.Length == 0) throw new Exception("error where parameters,maybe can not set primary key");
                if (typeof(TSQLParam) == typeof(OracleParameter))
                {
                    return new OracleSQLEntity(
                            string.Format("UPDATE {0} SET {1} WHERE {2}", entityName.DBTableName, fieldSql.ToString(), whereSql.ToString()),
                            SQLType.Update,
                            para.ToArray() as OracleParameter[]);
                }
                else if (typeof(TSQLParam) == typeof(SqlParameter))
                {
                    return new SqlServerSQLEntity(
                            string.Format("UPDATE {0} SET {1} WHERE {2}", entityName.DBTableName, fieldSql.ToString(), whereSql.ToString()),
                            SQLType.Update,
                            para.ToArray() as SqlParameter[]);
                }
                else
                {
                    return null;
                }
            }
            else if (type == SQLType.Delete)
            {
                // A delete needs only the WHERE fragment; field fragments appended by the callback
                // are not used.
                if (whereSql.Length == 0) throw new Exception("error where parameters,maybe can not set primary key");
                if (typeof(TSQLParam) == typeof(OracleParameter))
                {
                    return new OracleSQLEntity(
                            string.Format("DELETE FROM {0} WHERE {1}", entityName.DBTableName, whereSql.ToString()),
                            SQLType.Delete,
                            para.ToArray() as OracleParameter[]);
                }
                else if (typeof(TSQLParam) == typeof(SqlParameter))
                {
                    return new SqlServerSQLEntity(
                            string.Format("DELETE FROM {0} WHERE {1}", entityName.DBTableName, whereSql.ToString()),
                            SQLType.Delete,
                            para.ToArray() as SqlParameter[]);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                throw new Exception("error sqltype");
            }
        }
        /// <summary>
        /// 与添加特定DbParameter有关
        /// 
        /// 制定此参数为兼容几个不同数据库的复杂SQL语句与参数
        /// 支持只通过1参数实现
        /// 但由反射提取参数速度相对较慢
        /// </summary>
        public delegate DbParameter AddOneDbParameterHandler<T>(string name, ParameterDirection direct, Type entType, PropertyProxy aProperty, T entity);
        /// <summary>
        /// 
        /// 制定此参数为兼容几个不同数据库的复杂SQL语句
        /// 支持实现
        /// 参数直接传值，调用速度较快
        /// </summary>
        public delegate DbParameter AddOneDbParameterHandler(string name, ParameterDirection direct, PropertyProxy aProperty, Type aType, Object value);
        /// <summary>
        /// Names are matched against properties of typeof(T), not the runtime type of entity. The
        /// lookup is case-sensitive, and a name appearing twice in the SQL adds two parameters.
        /// </summary>
        public static void DefineCommandSQL<T>(string sql, T entity, SQLType type, ISQLEntity aEntity, AddOneDbParameterHandler<T> fnAddOneDbParameter)
        {
            Type clsEntity = typeof(T);
            TypeProxy proxy = TypeProxy.Type2Proxy(clsEntity);
            // Splitting on the parameter marker leaves each piece starting with the parameter
            // name, ended by the first space, comma, closing parenthesis or line break.
            string[] sps = sql.Split(aEntity is SqlServerSQLEntity ? DbMapper.SPLIT_SQLSERVER_PARAMS_IDENTY : DbMapper.SPLIT_SQL_PARAMS_IDENTY, StringSplitOptions.RemoveEmptyEntries);
            foreach (var sp in sps)
            {
                // Example: a piece reading ID and NAME=... yields ID; a leading word that is not a
                // property name, such as plain SQL text, is skipped.
                string t = sp.Split(DbMapper.SPLIT_SQL_PARAMS_END)[0];
                if (!string.IsNullOrEmpty(t))
                {
                    PropertyProxy property;
                    if (proxy.DicPropertys.TryGetValue(t, out property) && property != null)
                    {
                        aEntity.Parameters.Add(fnAddOneDbParameter(t, ParameterDirection.Input, clsEntity, property, entity));
                    }
                }
            }
        }
        public delegate void AddJoinDbParametersHandler(ISQLJoin args, ISQLEntity aEntity, AddOneDbParameterHandler fnAddOneDbParameter);
        public static void DefineCommandSQL(ISQLEntity aEntity, AddOneDbParameterHandler fnAddOneDbParameter, string sql, SQLType type, params KeyValuePair<Type, Object>[] entitys)
        {            
            string[] sps = sql.Split(aEntity is SqlServerSQLEntity ? DbMapper.SPLIT_SQLSERVER_PARAMS_IDENTY : DbMapper.SPLIT_SQL_PARAMS_IDENTY, StringSplitOptions.RemoveEmptyEntries);
            //参数实例
            Dictionary<Type, object> dicEntitys = new Dictionary<Type, object>();
            // Each entity type may appear only once, since Dictionary.Add throws on a repeated
            // key.
            foreach (var entity in entitys)
            {
                dicEntitys.Add(entity.Key, entity.Value);
            }
            //构造表结构
            Dictionary<Type, Dictionary<string, PropertyProxy>> dicProps = new Dictionary<Type, Dictionary<string, PropertyProxy>>();
            Dictionary<Type, string> dicTables = new Dictionary<Type, string>();
            foreach (var entity in entitys)
            {
                var clsEntity = entity.Key;
                TypeProxy proxy = TypeProxy.Type2Proxy(clsEntity);
                PropertyProxy[] propertys = new PropertyProxy[proxy.DicPropertys.Values.Count];
                proxy.DicPropertys.Values.CopyTo(propertys, 0);

                IDbTableNaming tblName = null;
                if (entity.Value != null)
                {
                    tblName = entity.Value as IDbTableNaming;
                }
                else
                {
                    // With no instance given, the table name is read from a fresh default
                    // instance, which needs a public parameterless constructor because
                    // DefaultConstruct is only created for one. A type not implementing
                    // IDbTableNaming is keyed by its class name.
                    tblName = proxy.DefaultConstruct() as IDbTableNaming;
                }

                if (tblName != null)
                {
                    dicTables.Add(clsEntity, tblName.DBTableName);
                }
                else
                {
                    dicTables.Add(clsEntity, clsEntity.Name);
                }
                dicProps[clsEntity] = new Dictionary<string, PropertyProxy>();
                foreach (var property in propertys)
                {
                    var aProperty = property;
                    dicProps[clsEntity].Add(aProperty.Property.Name, aProperty);
                }
            }

            // Starts at 1 because piece zero is the text before the first marker.
            for (int i = 1, j = sps.Length; i < j; i++)
            {
                string sp = sps[i];
                string p = sp.Split(DbMapper.SPLIT_SQL_PARAMS_END)[0];
                if (!string.IsNullOrEmpty(p))
                {
                    PropertyProxy aProperty;
                    Type entType;
                    string paramName = p;
                    // A name split into exactly two parts is table-qualified: the first part names
                    // the table, the second the property. Any other count leaves p as the whole
                    // name.
                    string[] pnames = p.Split(DbMapper.SPLIT_TABLE_PARAM_IDENTY, StringSplitOptions.RemoveEmptyEntries);
                    string tblName = null;

                    if (pnames.Length == 2)
                    {
                        tblName = (pnames[0] ?? "").Trim();
                        p = pnames[1];
                    }
                    entType = null;
                    // A known table name selects the first type mapped to it; the property must
                    // exist on that type, since the indexer throws KeyNotFoundException otherwise.
                    // The parameter keeps its full qualified name, so two tables can supply
                    // different values for the same property name.
                    if (!string.IsNullOrEmpty(tblName) && dicTables.ContainsValue(tblName))
                    {
                        foreach (var entKey in dicTables.Keys)
                        {
                            if (dicTables[entKey] == tblName)
                            {
                                entType = entKey;
                                break;
                            }
                        }

                        aProperty = dicProps[entType][p];
                        if (aProperty != null)
                        {
                            aEntity.Parameters.Add(fnAddOneDbParameter(paramName, ParameterDirection.Input, aProperty, entType, dicEntitys[entType]));
                        }
                    }
                    else
                    {
                        // An unqualified name, or one whose table is unknown, is resolved against
                        // the entity types in dictionary order; the first type having the property
                        // supplies the value, and the parameter is named by the bare property
                        // name.
                        foreach (var entKey in dicEntitys.Keys)
                        {
                            Type clsEntity = entKey;

                            if (dicProps[clsEntity].ContainsKey(p))
                            {
                                aProperty = dicProps[clsEntity][p];
                                if (aProperty != null)
                                {
                                    aEntity.Parameters.Add(fnAddOneDbParameter(p, ParameterDirection.Input, aProperty, clsEntity, dicEntitys[clsEntity]));
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
