/*
 * Internal executor taking an explicit statement, which SqlServerDbQuery calls on its mapper for
 * tables, scalars and column-value reads.
 */
using System.Collections.Generic;
using System.Data;

namespace DBMapper
{
    internal interface _IDbExecute
    {
        int Execute(ISQLEntity aSQL);

        DataTable ExecuteQuery(ISQLEntity aSQL);

        object ExecuteScalar(ISQLEntity aSQL);

        Dictionary<string, object> ExecuteReader(ISQLEntity aSQL);
    }
}
