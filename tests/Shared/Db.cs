using System;
using System.Data.Common;
using System.Data.OracleClient;
using DBMapper;
using DbServer;
using Microsoft.Data.Sqlite;

/// <summary>
/// A fresh SQLite file for each test, read directly, and mappers made as a caller makes them.
/// </summary>
public static class Db
{
    public static string Create(string schema)
    {
        // The N format gives 32 hex digits without dashes, so each call names a different file, t
        // followed by those digits, with .db added.
        string db = "t" + Guid.NewGuid().ToString("N");
        Exec(db, schema);
        return db;
    }

    public static object Exec(string db, string sql)
    {
        using (SqliteConnection conn = new SqliteConnection("Data Source=" + db + ".db"))
        {
            conn.Open();
            SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            return cmd.ExecuteScalar();
        }
    }

    public static IDbMapper Oracle(string db)
    {
        DbProviderFactories.RegisterFactory(DbMapper.PROVIDER_ORACLE, OracleClientFactory.Instance);
        return DbMapper.CreateDbMapper(DbMapper.PROVIDER_ORACLE, "User ID=test;Data Source=(DESCRIPTION=(CONNECT_DATA=(SERVICE_NAME=" + db + ")));");
    }

    public static IDbMapper SqlServer(string db)
    {
        DbProviderFactories.RegisterFactory(DbMapper.PROVIDER_SQLSERVER, DbServerFactory.Instance);
        return DbMapper.CreateDbMapper(DbMapper.PROVIDER_SQLSERVER, "Data Source=localhost;Initial Catalog=" + db + ";");
    }
}
