/*
 * Describes one statement to run: its SQL text, its provider parameters and which kind of
 * operation it performs.
 */
using System.Collections.Generic;
using System.Data.Common;

namespace DBMapper
{
    public enum SQLType
    {
        Select = 0,
        Insert,
        Update,
        Delete,
        StoreProc
    }
    
    public interface ISQLEntity
    {
        string SQL { get; }
        List<DbParameter> Parameters { get; }
        SQLType SqlType { get; }
    }


}
