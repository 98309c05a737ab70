namespace DBMapper
{
    /// <summary>
    /// The join arguments that SqlBuilder.AddJoinDbParametersHandler takes.
    /// </summary>
    public interface ISQLJoin
    {
    }
}
