/*
 * Declares one read-only string property, DBTableName, through which a type exposes a table name.
 */
namespace DBMapper
{
    public interface IDbTableNaming
    {
        string DBTableName { get; }
    }
}
