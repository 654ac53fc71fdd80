/*
 * Builds delegates at run time from metadata tokens and stores each one in a static field, so
 * constructors and methods can then be called through those fields. Each Bind method resolves
 * three things from tokens in this assembly's manifest module: a target field, a delegate type,
 * and a constructor or method. It then emits a DynamicMethod that passes its arguments straight
 * through to that member, and assigns the resulting delegate to the field. The four-argument
 * overloads resolve the member in the context of an extra declaring type, which members of generic
 * types need. The only shared state is the module handle, which the static constructor sets once.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

internal class DynamicMethodHelper
{
   /// <summary>
   /// Module against which every token passed to the Bind methods is resolved, so tokens must come
   /// from this assembly's manifest module.
   /// </summary>
   private static ModuleHandle MyModule;

   static DynamicMethodHelper()
   {
      // The static constructor runs before any Bind method, so MyModule is set before its first
      // use.
      MyModule = typeof(DynamicMethodHelper).Assembly.ManifestModule.ModuleHandle;
   }

   //-----------------------------------------------------------------------
   // Constructors
   //-----------------------------------------------------------------------
   public static void BindConstructorDelegate(
      int typeHandle,
      int constructorHandle,
      int fieldHandle
      )
   {
      // SetValue is later called with a null target, so the resolved field must be static;
      // typeHandle names the delegate type to create.
      FieldInfo field = System.Reflection.FieldInfo.GetFieldFromHandle(MyModule.ResolveFieldHandle(fieldHandle));
      Type itemType = System.Type.GetTypeFromHandle(MyModule.ResolveTypeHandle(typeHandle));
      ConstructorInfo method = (ConstructorInfo)System.Reflection.MethodBase.GetMethodFromHandle(MyModule.ResolveMethodHandle(constructorHandle));

      ParameterInfo[] parameters = method.GetParameters();
      int paramCount = parameters.Count();

      Type[] paramTypes = new Type[paramCount];

      for (int index = 0; index < paramCount; index++)
      {
         paramTypes[index] = parameters[index].ParameterType;
      }

      // The shim's parameters are exactly the constructor's parameter types and it returns the
      // declaring type. It is associated with itemType, and skipVisibility is true, so it may call
      // non-public constructors.
      DynamicMethod del = new DynamicMethod(string.Empty, method.DeclaringType, paramTypes, itemType, true);
      ILGenerator il = del.GetILGenerator();


      int argsIndex = 0;

      // Pushes every argument in order; argsIndex always equals index. For example, three
      // parameters emit ldarg.0, ldarg.1, ldarg.2, and a fifth parameter uses ldarg.s with 4.
      for (int index = 0; index < paramCount; index++)
      {
         switch (argsIndex)
         {
            case 0:
               il.Emit(OpCodes.Ldarg_0);
               break;
            case 1:
               il.Emit(OpCodes.Ldarg_1);
               break;
            case 2:
               il.Emit(OpCodes.Ldarg_2);
               break;
            case 3:
               il.Emit(OpCodes.Ldarg_3);
               break;
            default:
               il.Emit(OpCodes.Ldarg_S, (byte)argsIndex);
               break;
         }

         argsIndex++;
      }

      // newobj consumes the pushed arguments and leaves the new instance on the stack as the
      // return value.
      il.Emit(OpCodes.Newobj, method);
      il.Emit(OpCodes.Ret);

      // The delegate type must match the shim's signature: same parameter types in order and the
      // constructed type as its return.
      Delegate invoke = del.CreateDelegate(itemType);
      field.SetValue(null, invoke);
   }

   public static void BindConstructorDelegate(
      int typeHandle,
      int constructorHandle,
      int typeParametrsHandle,
      int fieldHandle
      )
   {
      FieldInfo field = System.Reflection.FieldInfo.GetFieldFromHandle(MyModule.ResolveFieldHandle(fieldHandle));
      Type itemType = System.Type.GetTypeFromHandle(MyModule.ResolveTypeHandle(typeHandle));
      // Same as the three-argument overload, except the constructor is resolved within the type
      // named by typeParametrsHandle, as needed for a constructor of a generic type instantiation.
      ConstructorInfo method = (ConstructorInfo)System.Reflection.MethodBase.GetMethodFromHandle(MyModule.ResolveMethodHandle(constructorHandle), MyModule.ResolveTypeHandle(typeParametrsHandle));

      ParameterInfo[] parameters = method.GetParameters();
      int paramCount = parameters.Count();

      Type[] paramTypes = new Type[paramCount];

      for (int index = 0; index < paramCount; index++)
      {
         paramTypes[index] = parameters[index].ParameterType;
      }

      DynamicMethod del = new DynamicMethod(string.Empty, method.DeclaringType, paramTypes, itemType, true);
      ILGenerator il = del.GetILGenerator();


      int argsIndex = 0;

      for (int index = 0; index < paramCount; index++)
      {
         switch (argsIndex)
         {
            case 0:
               il.Emit(OpCodes.Ldarg_0);
               break;
            case 1:
               il.Emit(OpCodes.Ldarg_1);
               break;
            case 2:
               il.Emit(OpCodes.Ldarg_2);
               break;
            case 3:
               il.Emit(OpCodes.Ldarg_3);
               break;
            default:
               il.Emit(OpCodes.Ldarg_S, (byte)argsIndex);
               break;
         }

         argsIndex++;
      }

      il.Emit(OpCodes.Newobj, method);
      il.Emit(OpCodes.Ret);

      Delegate invoke = del.CreateDelegate(itemType);
      field.SetValue(null, invoke);
   }

   //-----------------------------------------------------------------------
   // Method calls
   //-----------------------------------------------------------------------
   public static void BindMethodDelegate(
      int typeHandle,
      int methodHandle,
      int fieldHandle
      )
   {
      FieldInfo field = System.Reflection.FieldInfo.GetFieldFromHandle(MyModule.ResolveFieldHandle(fieldHandle));
      Type itemType = System.Type.GetTypeFromHandle(MyModule.ResolveTypeHandle(typeHandle));
      MethodInfo method = (MethodInfo)System.Reflection.MethodBase.GetMethodFromHandle(MyModule.ResolveMethodHandle(methodHandle));

      #region Static method
      // A static method needs no forwarding shim, so a delegate of the field's own type is bound
      // directly and itemType is not used.
      if (method.IsStatic)
      {
         field.SetValue(null, Delegate.CreateDelegate(field.FieldType, method));
         return;
      }
      #endregion

      ParameterInfo[] parameters = method.GetParameters();
      // One extra leading parameter carries the instance; for example, an instance method with two
      // parameters gets a three-parameter shim.
      int paramCount = parameters.Count() + 1;

      Type[] paramTypes = new Type[paramCount];
      // A value-type receiver is taken by reference, so the call acts on the caller's struct
      // rather than a copy; reference-type receivers are typed as object.
      paramTypes[0] = method.DeclaringType.IsValueType ? method.DeclaringType.MakeByRefType() : typeof(object);

      for (int index = 1; index < paramCount; index++)
      {
         paramTypes[index] = parameters[index - 1].ParameterType;
      }

      // The shim returns whatever the target method returns, including void.
      DynamicMethod del = new DynamicMethod(string.Empty, method.ReturnType, paramTypes, itemType, true);
      ILGenerator il = del.GetILGenerator();


      int argsIndex = 0;

      for (int index = 0; index < paramCount; index++)
      {
         switch (argsIndex)
         {
            case 0:
               il.Emit(OpCodes.Ldarg_0);
               break;
            case 1:
               il.Emit(OpCodes.Ldarg_1);
               break;
            case 2:
               il.Emit(OpCodes.Ldarg_2);
               break;
            case 3:
               il.Emit(OpCodes.Ldarg_3);
               break;
            default:
               il.Emit(OpCodes.Ldarg_S, (byte)argsIndex);
               break;
         }

         argsIndex++;
      }

      // Emits callvirt when the field is assembly-visible and call otherwise; call invokes the
      // exact resolved method without virtual dispatch.
      il.Emit(field.IsAssembly ? OpCodes.Callvirt : OpCodes.Call, method);
      il.Emit(OpCodes.Ret);

      // itemType must take the receiver type chosen above as its first parameter, followed by the
      // method's own parameters.
      Delegate invoke = del.CreateDelegate(itemType);
      field.SetValue(null, invoke);
   }

   public static void BindMethodDelegate(
      int typeHandle,
      int methodHandle,
      int typeParametrsHandle,
      int fieldHandle
      )
   {
      FieldInfo field = System.Reflection.FieldInfo.GetFieldFromHandle(MyModule.ResolveFieldHandle(fieldHandle));
      Type itemType = System.Type.GetTypeFromHandle(MyModule.ResolveTypeHandle(typeHandle));
      // The method is resolved within the type named by typeParametrsHandle, for a method declared
      // on a generic type instantiation; every following step is the same as the three-argument
      // overload.
      MethodInfo method = (MethodInfo)System.Reflection.MethodBase.GetMethodFromHandle(MyModule.ResolveMethodHandle(methodHandle), MyModule.ResolveTypeHandle(typeParametrsHandle));

      #region Static method
      if (method.IsStatic)
      {
         // As above, static methods bypass the shim and bind straight to the field's delegate
         // type.
         field.SetValue(null, Delegate.CreateDelegate(field.FieldType, method));
         return;
      }
      #endregion

      ParameterInfo[] parameters = method.GetParameters();
      int paramCount = parameters.Count() + 1;

      Type[] paramTypes = new Type[paramCount];
      paramTypes[0] = method.DeclaringType.IsValueType ? method.DeclaringType.MakeByRefType() : typeof(object);

      for (int index = 1; index < paramCount; index++)
      {
         paramTypes[index] = parameters[index - 1].ParameterType;
      }

      DynamicMethod del = new DynamicMethod(string.Empty, method.ReturnType, paramTypes, itemType, true);
      ILGenerator il = del.GetILGenerator();


      int argsIndex = 0;

      for (int index = 0; index < paramCount; index++)
      {
         switch (argsIndex)
         {
            case 0:
               il.Emit(OpCodes.Ldarg_0);
               break;
            case 1:
               il.Emit(OpCodes.Ldarg_1);
               break;
            case 2:
               il.Emit(OpCodes.Ldarg_2);
               break;
            case 3:
               il.Emit(OpCodes.Ldarg_3);
               break;
            default:
               il.Emit(OpCodes.Ldarg_S, (byte)argsIndex);
               break;
         }

         argsIndex++;
      }

      // The call opcode choice again depends on the field's visibility, not on whether the method
      // is virtual.
      il.Emit(field.IsAssembly ? OpCodes.Callvirt : OpCodes.Call, method);
      il.Emit(OpCodes.Ret);

      Delegate invoke = del.CreateDelegate(itemType);
      // After this assignment, callers invoke the member through the static field instead of
      // calling it directly.
      field.SetValue(null, invoke);
   }

}
