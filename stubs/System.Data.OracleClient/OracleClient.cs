// Stand-in for System.Data.OracleClient, which NuGet does not serve for .NET: only what DBMapper
// uses. Its factory hands every statement on to the DbServer stand-in.
using System.Data;
using System.Data.Common;

namespace System.Data.OracleClient
{
    public enum OracleType
    {
        Number,
        VarChar,
        DateTime,
        Blob
    }

    public sealed class OracleParameter : DbParameter
    {
        public OracleType OracleType { get; set; }
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }
    }

    public sealed class OracleClientFactory : DbServer.DbServerFactory
    {
        public static new readonly OracleClientFactory Instance = new OracleClientFactory();
    }
}
