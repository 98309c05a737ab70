namespace DBMapper
{
    /// <summary>
    /// The join arguments that SqlBuilder.AddOneDbParameterHandler4 takes.
    /// </summary>
    public interface ISQLJoin
    {
    }
}
