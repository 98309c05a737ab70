/*
 * Declares the contracts for a database mapper. The first is a set of named, typed parameters with
 * an optional direction and size. The second is a disposable executor that returns affected
 * counts, tables, scalars or column dictionaries. The third is a mapper that adds typed queries
 * and entity actions on top of that executor. Query overloads return an IDbQuery<T>, whose paging,
 * ordering and reading are declared separately.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace DBMapper
{
    public interface IDbDynParameters
    {
        T Get<T>(string name);
        void Add<T>(string name, T value);
        void Add<T>(string name, T value, ParameterDirection direction);
        /// <summary>
        /// In SqlServerDynParameters a size of zero or less leaves the parameter's Size unset, and
        /// the shorter Add overloads pass Input and -1 here.
        /// </summary>
        void Add<T>(string name, T value, ParameterDirection direction, int size);
    }

    public interface IDbExecute : IDisposable
    {
        int Execute(bool bTransaction);

        int Execute();

        DataTable ExecuteQuery();

        object ExecuteScalar();

        Dictionary<string, object> ExecuteReader();
    }

    public interface IDbMapper : IDbExecute
    {
        IDbQuery<T> Query<T>(string sql, object entity) where T: class,new();
        IDbQuery<T> Query<T>(string sql, T entity) where T: class,new();
        /// <summary>
        /// The returned query is typed on the first entity type. In SqlServerDbQuery, reading rows
        /// as any other type needs that type in its inline type list.
        /// </summary>
        IDbQuery<T> Query<T, T1>(string sql, T entity, T1 entity1) where T: class,new() where T1: class,new();
        IDbQuery<T> Query<T, T1, T2>(string sql, T entity, T1 entity1, T2 entity2) where T: class,new() where T1: class,new() where T2: class,new();
        IDbQuery<T> Query<T, T1, T2, T3>(string sql, T entity, T1 entity1, T2 entity2, T3 entity3) where T: class,new() where T1: class,new() where T2: class,new() where T3: class,new();
        IDbQuery<T> Query<T, T1, T2, T3, T4>(string sql, T entity, T1 entity1, T2 entity2, T3 entity3, T4 entity4) where T: class,new() where T1: class,new() where T2: class,new() where T3: class,new() where T4: class,new();
        IDbQuery<T> Query<T, T1, T2, T3, T4, T5>(string sql, T entity, T1 entity1, T2 entity2, T3 entity3, T4 entity4, T5 entity5) where T: class,new() where T1: class,new() where T2: class,new() where T3: class,new() where T4: class,new() where T5: class,new();
        IDbQuery<T> Query<T, T1, T2, T3, T4, T5, T6>(string sql, T entity, T1 entity1, T2 entity2, T3 entity3, T4 entity4, T5 entity5, T6 entity6) where T: class,new() where T1: class,new() where T2: class,new() where T3: class,new() where T4: class,new() where T5: class,new() where T6: class,new();

        void Action<T>(string sql, T entity);

        void Action(string sql, IDbDynParameters parameters);

        void Update<T>(T entity);
        void Insert<T>(T entity);
        void Delete<T>(T entity);
    }
}
