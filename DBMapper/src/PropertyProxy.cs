using System.Reflection;


namespace DBMapper
{
    /// <summary>
    /// One mapped property: its reflection info, its fast accessors, and whether it carries
    /// PrimaryKeyAttribute.
    /// </summary>
    public class PropertyProxy
    {
        public PropertyInfo Property;
        /// <summary>
        /// 属性值读业处理器
        /// </summary>
        internal EmitHelper.GetterHandler Getter;
        /// <summary>
        /// 属性设置处理器
        /// </summary>
        internal EmitHelper.SetterHandler Setter;
        /// <summary>
        /// 是否主键
        /// </summary>
        public bool IsPrimaryKey = false;
    }
}
