/*
 * Declares a query over rows of T: Skip, Take and OrderBy return further queries, while First,
 * Count, ToList, ToTable and enumeration read results.
 */
using System.Collections.Generic;
using System.Data;

namespace DBMapper
{
    public interface IDbQuery<T> : IEnumerable<T>
    {
        T First { get; }
        List<TReturn> ToList<TReturn>() where TReturn : new();
        IEnumerator<TReturn> GetEnumerator<TReturn>() where TReturn : new();
        List<T> ToList();

        int Count { get; }
        DataTable ToTable();

        IDbQuery<T> Skip(int index);
        IDbQuery<T> Take(int count);
        IDbQuery<T> OrderBy(string name, bool direct);
    }
}
