/*
 * Generates small IL methods at run time that construct objects, read and write properties and
 * fields, and call methods through loosely typed delegates, so callers avoid reflection on each
 * call. Each builder names a DynamicMethod with a shared counter, attaches it to the target type
 * with visibility checks skipped, emits IL, and turns it into a delegate. Values cross the
 * delegates as object: Boxing wraps value-type results and UnBoxing unwraps value-type arguments.
 * The EmitSetter helpers first convert a raw value, such as one read from a database, into the
 * property's exact type, because the emitted unbox demands an exact match.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

namespace DBMapper
{
    /// <summary>
    /// 反射工具
    /// 动态创建对象
    /// 动态设置对象属性
    /// </summary>
    internal static class EmitHelper
    {
        /// <summary>
        /// Attribute set passed to the builders that use the longer DynamicMethod constructor; the
        /// getter and setter builders use the shorter constructor and do not pass it.
        /// </summary>
        internal static readonly MethodAttributes METHODATTR = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static;

        /// <summary>
        /// Shared by every builder and raised with Interlocked.Increment, so concurrent callers
        /// still get distinct method names such as EMIT_CONSTRUCT_1 and EMIT_GETMETHOD_2.
        /// </summary>
        internal static long nThunkNumber = 0;

        /// <summary>
        /// 创建无参数的实例
        /// </summary>
        /// <param name="type">对象类型</param>
        /// <returns></returns>
        internal static DefaultInstantiateObjectHandler CreateNoParameterInstantiateHandler(Type type)
        {
            //创建动态方法
            ConstructorInfo constructor = type.GetConstructor(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    System.Type.EmptyTypes,
                    null);

            // The lookup above includes non-public constructors, but only ones taking no
            // arguments; a type whose constructors all take parameters ends here with an
            // exception.
            if (constructor == null)
                throw new ApplicationException("找不到相关构造");

            // Owning the method by the target type and passing true to skip visibility checks lets
            // the emitted newobj call a private or protected constructor. The method takes no
            // arguments and returns object, matching DefaultInstantiateObjectHandler.
            DynamicMethod m = new DynamicMethod(
                string.Format("EMIT_CONSTRUCT_{0}", Interlocked.Increment(ref nThunkNumber)),
                METHODATTR,
                CallingConventions.Standard,
                typeof(object),
                null,
                type,
                true);

            ILGenerator generator = m.GetILGenerator();
            //加载构函数
            generator.Emit(OpCodes.Newobj, constructor);
            //返回对象
            generator.Emit(OpCodes.Ret);

            // The IL is just newobj and ret, so each invocation of the delegate builds a new
            // instance with no reflection.
            return m.CreateDelegate(typeof(DefaultInstantiateObjectHandler)) as DefaultInstantiateObjectHandler;
        }
        /// <summary>
        /// 创建实例-带参数
        /// </summary>
        /// <param name="type">类型</param>
        /// <param name="delegateType">返回委托类型</param>
        /// <param name="paramTypes">构造所带的参数类型</param>
        /// <returns></returns>
        internal static Delegate CreateInstantiateHandler(Type type, Type delegateType, params Type[] paramTypes)
        {
            // The parameterless case belongs to CreateNoParameterInstantiateHandler; here at least
            // one type is required, and the same array both picks the constructor and defines the
            // dynamic method's arguments.
            if (paramTypes.Length == 0)
                throw new ApplicationException("构造参数错误");
            //创建动态方法
            ConstructorInfo constructor = type.GetConstructor(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    paramTypes,
                    null);

            if (constructor == null)
                throw new ApplicationException("找不到相关构造");

            DynamicMethod m = new DynamicMethod(
                string.Format("EMIT_CONSTRUCT_P_{0}", Interlocked.Increment(ref nThunkNumber)),
                METHODATTR,
                CallingConventions.Standard,
                typeof(object),
                paramTypes,
                type,
                true);
            ILGenerator generator = m.GetILGenerator();
            //加载构造参数
            for (int i = 0; i < paramTypes.Length; i++)
            {
                // Arguments are pushed in order so they line up with the constructor's parameters.
                // Indexes 0 to 3 have short opcodes; from index 4 on, the general Ldarg with an
                // explicit index is used, so with five parameters the fifth is emitted as Ldarg 4.
                switch (i)
                {
                    case 0: generator.Emit(OpCodes.Ldarg_0); break;
                    case 1: generator.Emit(OpCodes.Ldarg_1); break;
                    case 2: generator.Emit(OpCodes.Ldarg_2); break;
                    case 3: generator.Emit(OpCodes.Ldarg_3); break;
                    default:
                        generator.Emit(OpCodes.Ldarg, i);
                        break;
                }
            }
            //加载构函数
            generator.Emit(OpCodes.Newobj, constructor);
            //返回对象
            generator.Emit(OpCodes.Ret);

            // delegateType must take the same parameter types as paramTypes and return object,
            // otherwise CreateDelegate throws; for paramTypes {string, int} a delegate taking
            // (string, int) and returning object fits.
            return m.CreateDelegate(delegateType);
        }

        /// <summary>
        /// 获取属性值
        /// </summary>
        /// <param name="type">对象类型</param>
        /// <param name="propertyInfo">属性信息</param>
        /// <returns></returns>
        internal static GetterHandler CreateGetterHandler(Type type, PropertyInfo propertyInfo)
        {
            //获取get方法
            MethodInfo method = propertyInfo.GetGetMethod(true);
            // GetGetMethod(true) also finds a non-public getter; only a property with no getter at
            // all yields null, and the caller then receives null instead of a delegate.
            if (method == null)
            {
                return null;
            }

            DynamicMethod dm = new DynamicMethod(
                string.Format("EMIT_GETMETHOD_{0}", Interlocked.Increment(ref nThunkNumber)),
                typeof(object),
                new Type[] { typeof(object) },
                type, true);

            // The instance arrives as object and is passed straight to the getter call; the result
            // is boxed only for value types, so an int property comes back as a boxed int and a
            // string property unchanged.
            ILGenerator generator = dm.GetILGenerator();
            //加载对象
            generator.Emit(OpCodes.Ldarg_0);
            //调用属性get方法
            generator.Emit(OpCodes.Call, method);
            //对基础类型进行装箱操作
            Boxing(method.ReturnType, generator);
            generator.Emit(OpCodes.Ret);
            return dm.CreateDelegate(typeof(GetterHandler)) as GetterHandler;
        }
        /// <summary>
        /// 提取字段值
        /// </summary>
        /// <param name="type">实体类型</param>
        /// <param name="fieldInfo">字段信息</param>
        /// <returns></returns>
        internal static GetterHandler CreateGetterHandler(Type type, FieldInfo fieldInfo)
        {
            // Same shape as the property getter, but reads the field directly with Ldfld, which
            // also reaches non-public fields because visibility checks are skipped.
            DynamicMethod dm = new DynamicMethod(
                string.Format("EMIT_GETFIELDVALUE_{0}", Interlocked.Increment(ref nThunkNumber)),
                typeof(object),
                new Type[] { typeof(object) },
                type, true);

            ILGenerator generator = dm.GetILGenerator();
            //加载对象
            generator.Emit(OpCodes.Ldarg_0);
            //加载字段

            generator.Emit(OpCodes.Ldfld, fieldInfo);
            //对基础类型进行装箱操作
            Boxing(fieldInfo.FieldType, generator);
            generator.Emit(OpCodes.Ret);
            return dm.CreateDelegate(typeof(GetterHandler)) as GetterHandler;
        }
        /// <summary>
        /// 设置属性值
        /// </summary>
        /// <param name="type">对象类型</param>
        /// <param name="propertyInfo">属性信息</param>
        /// <returns></returns>
        internal static SetterHandler CreateSetterHandler(Type type, PropertyInfo propertyInfo)
        {
            //获取属性的set方法
            MethodInfo method = propertyInfo.GetSetMethod(true);
            // A read-only property has no set method, so no delegate is produced and null is
            // returned.
            if (method == null)
            {
                return null;
            }

            DynamicMethod dm = new DynamicMethod(
                string.Format("EMIT_SETMETHOD_{0}", Interlocked.Increment(ref nThunkNumber)),
                typeof(void),
                new Type[] { typeof(object), typeof(object) },
                type, true);
            //获取属性参数类型
            Type ParameterType = method.GetParameters()[0].ParameterType;
            // The setter's single parameter type decides the unboxing: for an int property the
            // incoming object must be exactly a boxed int, since Unbox_Any throws
            // InvalidCastException for a boxed long or decimal; EmitSetter performs that
            // conversion beforehand.
            ILGenerator generator = dm.GetILGenerator();
            //加载对象
            generator.Emit(OpCodes.Ldarg_0);
            //加载赋值数据
            generator.Emit(OpCodes.Ldarg_1);

            //拆箱，将object类型转换为原始类型
            UnBoxing(ParameterType, generator);
            //调用属性set方法
            generator.Emit(OpCodes.Call, method);
            generator.Emit(OpCodes.Ret);
            return dm.CreateDelegate(typeof(SetterHandler)) as SetterHandler;
        }
        /// <summary>
        /// 设置字段值
        /// </summary>
        /// <param name="type">实体类型</param>
        /// <param name="fieldInfo">字段信息</param>
        /// <returns></returns>
        internal static SetterHandler CreateSetterHandler(Type type, FieldInfo fieldInfo)
        {
            // Stores through Stfld after unboxing to the field's type, so the same exact-type rule
            // applies as for property setters.
            DynamicMethod dm = new DynamicMethod(
                string.Format("EMIT_SETFIELDVALUE_{0}", Interlocked.Increment(ref nThunkNumber)),
                typeof(void),
                new Type[] { typeof(object), typeof(object) },
                type, true);

            ILGenerator generator = dm.GetILGenerator();
            //加载对象
            generator.Emit(OpCodes.Ldarg_0);
            //加载赋值数据
            generator.Emit(OpCodes.Ldarg_1);
            //拆箱，将object类型转换为原始类型
            UnBoxing(fieldInfo.FieldType, generator);
            //赋值
            generator.Emit(OpCodes.Stfld, fieldInfo);
            generator.Emit(OpCodes.Ret);
            return dm.CreateDelegate(typeof(SetterHandler)) as SetterHandler;
        }
        /// <summary>
        /// 创建方法调用处理器
        /// </summary>
        /// <param name="type">类型</param>
        /// <param name="methodInfo">方法</param>
        /// <param name="paramCount">参数数量</param>
        /// <returns></returns>
        internal static MethodHandler CreateMethodHandler(Type type, MethodInfo methodInfo, int paramCount)
        {
            // The delegate always takes a target and an argument array; for a static method the
            // target is never loaded, so whatever is passed there is ignored.
            DynamicMethod dm = new DynamicMethod(
                string.Format("EMIT_METHODINVOKE_P_{0}", Interlocked.Increment(ref nThunkNumber)),
                METHODATTR,
                CallingConventions.Standard,
                typeof(object),
                new Type[] { typeof(object), typeof(object[]) },
                type, true);

            ILGenerator generator = dm.GetILGenerator();
            //加载对象
            if (!methodInfo.IsStatic)
                generator.Emit(OpCodes.Ldarg_0);
            //加载参数
            for (int i = 0; i < paramCount; i++)
            {
                // Each element is loaded as an object reference and unboxed to the parameter's
                // type when that is a value type.
                generator.Emit(OpCodes.Ldarg_1);
                // Ldc_I4 pushes the index and Ldelem_Ref reads that array element; paramCount
                // decides how many elements are read and must equal the method's parameter count
                // for the call to match its signature.
                generator.Emit(OpCodes.Ldc_I4, i);
                generator.Emit(OpCodes.Ldelem_Ref);
                UnBoxing(methodInfo.GetParameters()[i].ParameterType, generator);
            }

            //调用方法
            generator.Emit(OpCodes.Call, methodInfo);
            //对返回值进行装箱操作
            if (methodInfo.ReturnType.Name.ToLower() == "void")
                generator.Emit(OpCodes.Ldnull);
            else
                Boxing(methodInfo.ReturnType, generator);
            // For a void method null is pushed in place of a result, since Type.Name of
            // System.Void lowercases to void; every path thus leaves one object for Ret.
            generator.Emit(OpCodes.Ret);
            return dm.CreateDelegate(typeof(MethodHandler)) as MethodHandler;
        }
        /// <summary>
        /// 创建方法调用处理器-带参数类型的方法
        /// </summary>
        /// <param name="type">类型</param>
        /// <param name="methodInfo">方法</param>
        /// <param name="delegateType">委托类型</param>
        /// <returns></returns>
        internal static Delegate CreateMethodHandler(Type type, MethodInfo methodInfo, Type delegateType)
        {
            Type returnType = methodInfo.ReturnType;
            System.Reflection.ParameterInfo[] paras = methodInfo.GetParameters();
            Type[] paramTypes = null;

            // An instance method gets an extra leading object slot for the target, so the argument
            // list is the target followed by the method's own parameters: for an instance method
            // Foo(int a, string b) paramTypes becomes {object, int, string}, for a static one just
            // {int, string}.
            if (methodInfo.IsStatic)
            {
                paramTypes = new Type[paras.Length];
                for (int i = 0; i < paras.Length; i++)
                {
                    System.Reflection.ParameterInfo para = paras[i];
                    paramTypes[i] = para.ParameterType;
                }
            }
            else
            {
                paramTypes = new Type[paras.Length + 1];
                paramTypes[0] = typeof(object);
                for (int i = 0; i < paras.Length; i++)
                {
                    System.Reflection.ParameterInfo para = paras[i];
                    paramTypes[i + 1] = para.ParameterType;
                }
            }
            // DynamicMethod takes null for no parameters, so an empty array is turned into null.
            // The result is returned boxed as object, so the delegate type returns object.
            DynamicMethod dm = new DynamicMethod(
                string.Format("EMIT_METHODINVOKE_{0}", Interlocked.Increment(ref nThunkNumber)),
                METHODATTR,
                CallingConventions.Standard,
                typeof(object),
                paramTypes.Length == 0 ? null : paramTypes,
                type, true);

            ILGenerator generator = dm.GetILGenerator();
            //加载参数
            for (int i = 0; i < paramTypes.Length; i++)
            {
                // Every argument is forwarded unchanged, the target first for instance methods; no
                // unboxing is emitted, so delegateType must use exactly the parameter types
                // collected above.
                switch (i)
                {
                    case 0:
                        generator.Emit(OpCodes.Ldarg_0);
                        break;
                    case 1:
                        generator.Emit(OpCodes.Ldarg_1);
                        break;
                    case 2: generator.Emit(OpCodes.Ldarg_2); break;
                    case 3: generator.Emit(OpCodes.Ldarg_3); break;
                    default:
                        generator.Emit(OpCodes.Ldarg, i);
                        break;
                }
            }

            //调用方法
            generator.Emit(OpCodes.Call, methodInfo);
            //对返回值进行装箱操作
            if (returnType == typeof(void))
                generator.Emit(OpCodes.Ldnull);
            else
                Boxing(methodInfo.ReturnType, generator);
            generator.Emit(OpCodes.Ret);
            // delegateType must match paramTypes and return object; a static method with no
            // parameters needs a delegate with no parameters.
            return dm.CreateDelegate(delegateType);
        }

        /// <summary>
        /// 装箱,将原始类型转换为object类型
        /// </summary>
        /// <param name="type"></param>
        /// <param name="ilgen"></param>
        private static void Boxing(Type type, ILGenerator ilgen)
        {
            // Reference types are already objects, so only value types get a Box; Nullable types
            // are value types too, and boxing one with no value yields null.
            if (type.IsValueType)
                ilgen.Emit(OpCodes.Box, type);
        }
        /// <summary>
        /// 拆箱，将object类型转换为原始类型
        /// </summary>
        /// <param name="type"></param>
        /// <param name="ilgen"></param>
        private static void UnBoxing(Type type, ILGenerator ilgen)
        {
            // Unbox_Any needs a boxed value of exactly this type, or null for a Nullable type;
            // reference types pass through with no cast at all.
            if (type.IsValueType)
                ilgen.Emit(OpCodes.Unbox_Any, type);
        }
        //=========辅助方法===========
        internal static void EmitSetter(PropertyInfo Property, object Instance, object Value)
        {
            // A new dynamic method is emitted on every call; the overload that takes a handler
            // reuses one created earlier, such as the Setter cached in a PropertyProxy.
            var handler = EmitHelper.CreateSetterHandler(Property.DeclaringType, Property);
            // The switch keys on the full type name, so Nullable and enum properties, whose names
            // differ, fall to the default branch. For numeric, Boolean, Guid and DateTime
            // properties a null Value becomes zero, false, Guid.Empty or DateTime.MinValue; other
            // values are converted so the boxed type matches, e.g. a long 5 for an Int32 property
            // becomes a boxed int 5, which the emitted unbox accepts.
            switch (Property.PropertyType.FullName)
            {
                case "System.Byte":
                    handler(Instance, Convert.ToByte(Value ?? (byte)0));
                    break;
                case "System.SByte":
                    handler(Instance, Convert.ToSByte(Value ?? (SByte)0));
                    break;
                case "System.Int16":
                    handler(Instance, Convert.ToInt16(Value ?? (Int16)0));
                    break;
                case "System.UInt16":
                    handler(Instance, Convert.ToUInt16(Value ?? (UInt16)0));
                    break;
                case "System.Int32":
                    handler(Instance, Convert.ToInt32(Value ?? (Int32)0));
                    break;
                case "System.UInt32":
                    handler(Instance, Convert.ToUInt32(Value ?? (UInt32)0));
                    break;
                case "System.Int64":
                    handler(Instance, Convert.ToInt64(Value ?? (Int64)0));
                    break;
                case "System.UInt64":
                    handler(Instance, Convert.ToUInt64(Value ?? (UInt64)0));
                    break;
                case "System.Single":
                    handler(Instance, Convert.ToSingle(Value ?? (Single)0));
                    break;
                case "System.Double":
                    handler(Instance, Convert.ToDouble(Value ?? (Double)0));
                    break;
                case "System.Decimal":
                    handler(Instance, Convert.ToDecimal(Value ?? (Decimal)0));
                    break;
                case "System.Boolean":
                    handler(Instance, Convert.ToBoolean(Value ?? false));
                    break;
                case "System.Char":
                    handler(Instance, Value);
                    break;
                case "System.Guid":
                    // A Guid is rebuilt from the value's text, so both a Guid and its string form
                    // are accepted; text that is not a Guid makes the constructor throw.
                    handler(Instance, Value == null ? Guid.Empty : new Guid(Value.ToString()));
                    break;
                case "System.DateTime":
                    handler(Instance, Value == null ? DateTime.MinValue : Convert.ToDateTime(Value));
                    break;
                case "System.String":
                    handler(Instance, Value);
                    break;
                default:
                    // A nullable property other than an enum takes the value converted to its
                    // underlying type, as a database number may come as another numeric type.
                    Type underlying = Nullable.GetUnderlyingType(Property.PropertyType);
                    // Example: a decimal 3 for an int? property becomes a boxed int 3, which
                    // unboxes to int?; a null Value stays null and leaves the property empty.
                    handler(Instance, underlying != null && !underlying.IsEnum && Value != null ? Convert.ChangeType(Value, underlying) : Value);
                    break;
            }
        }
        /// <summary>
        /// Same conversions as the overload above but with a setter supplied by the caller, and
        /// char and string values are converted too: a null char becomes the zero character and a
        /// null string becomes an empty string rather than null.
        /// </summary>
        internal static void EmitSetter(SetterHandler handler, PropertyInfo Property, object Instance, object Value)
        {
            object val = null;
            switch (Property.PropertyType.FullName)
            {
                case "System.Byte":
                    val = Convert.ToByte(Value ?? (byte)0);
                    break;
                case "System.SByte":
                    val = Convert.ToSByte(Value ?? (SByte)0);
                    break;
                case "System.Int16":
                    val = Convert.ToInt16(Value ?? (Int16)0);
                    break;
                case "System.UInt16":
                    val = Convert.ToUInt16(Value ?? (UInt16)0);
                    break;
                case "System.Int32":
                    val = Convert.ToInt32(Value ?? (Int32)0);
                    break;
                case "System.UInt32":
                    val = Convert.ToUInt32(Value ?? (UInt32)0);
                    break;
                case "System.Int64":
                    val = Convert.ToInt64(Value ?? (Int64)0);
                    break;
                case "System.UInt64":
                    val = Convert.ToUInt64(Value ?? (UInt64)0);
                    break;
                case "System.Single":
                    val = Convert.ToSingle(Value ?? (Single)0);
                    break;
                case "System.Double":
                    val = Convert.ToDouble(Value ?? (Double)0);
                    break;
                case "System.Decimal":
                    val = Convert.ToDecimal(Value ?? (Decimal)0);
                    break;
                case "System.Boolean":
                    val = Convert.ToBoolean(Value ?? false);
                    break;
                case "System.Char":
                    val = Convert.ToChar(Value ?? '\0');
                    break;
                case "System.Guid":
                    val = Value == null ? Guid.Empty : new Guid(Value.ToString());
                    break;
                case "System.DateTime":
                    val = Value == null ? DateTime.MinValue : Convert.ToDateTime(Value);
                    break;
                case "System.String":
                    val = (Value ?? "").ToString();
                    break;
                default:
                    // A nullable property other than an enum takes the value converted to its
                    // underlying type; other types, enums included, are passed through unconverted
                    // and must already match the property type.
                    Type underlying = Nullable.GetUnderlyingType(Property.PropertyType);
                    val = underlying != null && !underlying.IsEnum && Value != null ? Convert.ChangeType(Value, underlying) : Value;
                    break;
            }
            // The setter runs only after the switch, so a failing conversion throws before the
            // instance is touched.
            handler(Instance, val);
        }

        /// <summary>
        /// Delegate shapes produced above: setters take the instance and value as object, getters
        /// return the value as object, and the method handler takes a target and an argument array.
        /// </summary>
        internal delegate void SetterHandler(object source, object value);
        internal delegate object GetterHandler(object source);
        internal delegate object MethodHandler(object source, object[] parameters);
        internal delegate object DefaultInstantiateObjectHandler();
    }
}
