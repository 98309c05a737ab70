/*
 * Caches, per type, an emitted parameterless constructor and a getter and setter for each public
 * instance property, so reflection and IL generation happen once per type. Type2Proxy is the entry
 * point and keeps every proxy in one synchronized table shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;

namespace DBMapper
{
    internal class TypeProxy
    {
        #region 公用属性
        public Type ClsType;
        public Dictionary<string, PropertyProxy> DicPropertys;
        internal EmitHelper.DefaultInstantiateObjectHandler DefaultConstruct;

        private static Hashtable AllTypes = Hashtable.Synchronized(new Hashtable());
        #endregion
        public TypeProxy(Type clType)
        {
            DicPropertys = new Dictionary<string, PropertyProxy>();
            ClsType = clType;

            //默认的构造方法创建
            if (clType.GetConstructor(Type.EmptyTypes) != null)
            {
                DefaultConstruct = EmitHelper.CreateNoParameterInstantiateHandler(clType);
            }

            //初始化属性的处理器
            PropertyInfo[] _Propertys = clType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo p in _Propertys)
            {
                EmitHelper.GetterHandler _GetHandler = null;
                if (p.CanRead) _GetHandler = EmitHelper.CreateGetterHandler(clType, p);

                EmitHelper.SetterHandler _SetHandler = null;
                if (p.CanWrite) _SetHandler = EmitHelper.CreateSetterHandler(clType, p);

                // Keyed by property name with case-sensitive comparison; two public properties
                // with the same name, as with a property hidden by new, make Add throw.
                DicPropertys.Add(p.Name, new PropertyProxy()
                {
                    Property = p,
                    Getter = _GetHandler,
                    Setter = _SetHandler,
                    IsPrimaryKey = p.GetCustomAttributes(PrimaryKeyAttribute.CLASS_TYPE, true).Length > 0
                });
            }
        }

        public static TypeProxy Type2Proxy(Type clType)
        {
            var typeProxy = AllTypes[clType] as TypeProxy;
            if (typeProxy == null)
            {
                lock (AllTypes)
                {
                    // Checked again under the lock so two threads that both miss do not each build
                    // and store a proxy; the first read runs without locking.
                    typeProxy = AllTypes[clType] as TypeProxy;
                    if (typeProxy == null)
                    {
                        typeProxy = new TypeProxy(clType);
                        AllTypes[clType] = typeProxy;
                    }
                }
            }
            return typeProxy;
        }

    }
}
