/*
 * Emits at run time a public sealed generic class that holds one read-only value per requested
 * property name. The class gets a constructor taking those values in order, getters, and
 * value-based GetHashCode, Equals and ToString. GenerateAnonymousType first looks for a loaded
 * assembly whose name encodes the type name and property list, and reuses the type found there;
 * otherwise it defines a new run-only assembly and module and calls CreateType. CreateType asks
 * AnonymousArgumentProcessor for generic parameter names, hands the defined parameters back and
 * has it define the fields, then calls the Define helpers, which read each field and its type
 * through the processor's indexer. Fields must exist before those helpers run, since every emitted
 * body loads them.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace ExpressionEvaluator.Anonymous
{
    public class AnonymousTypeBuilder
    {
        /// <summary>
        /// A new builder is made per call, so only the assembly lookup in GenerateAnonymousType
        /// keeps the same shape from being emitted twice.
        /// </summary>
        public static Type BuildType(string name, params string[] propertyNames)
        {
            var builder = new AnonymousTypeBuilder(name, propertyNames);
            return builder.GenerateAnonymousType();
        }

        public string[] PropertyNames { get; private set; }
        public string Name { get; private set; }

        public AnonymousTypeBuilder(string name, params string[] propertyNames)
        {
            PropertyNames = propertyNames;
            Name = name;
        }

        public Type GenerateAnonymousType()
        {
            // The cache key appends every property name in angle brackets, e.g. Name
            // "<>f__AnonymousType0" with properties a and b gives "<>f__AnonymousType0<a><b>";
            // property order is part of the key.
            var assemblyCacheName = Name;
            foreach (var propertyName in PropertyNames)
            {
                assemblyCacheName += '<' + propertyName + '>';
            }

            // Scans every assembly in the current AppDomain on each call and matches only on the
            // exact simple name.
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(item => item.GetName().Name == assemblyCacheName);

            if (assembly != null)
            {
                // Returns the open generic type definition stored under Name in the cached
                // assembly.
                return assembly.GetType(Name);
            }

            // AssemblyBuilderAccess.Run keeps the assembly in memory without saving it, and it
            // stays loaded, which is what lets the lookup above find it on a later call.
            var assemblyBuilder = AppDomain.CurrentDomain
                .DefineDynamicAssembly(new AssemblyName(assemblyCacheName), AssemblyBuilderAccess.Run);
            var module = assemblyBuilder.DefineDynamicModule(Name);

            return CreateType(module);
        }

        private Type CreateType(ModuleBuilder module)
        {
            var argsProcessor = new AnonymousArgumentProcessor(PropertyNames);
            var typeBuilder = module.DefineType(Name,
                                                TypeAttributes.Public
                                                | TypeAttributes.Sealed
                                                | TypeAttributes.BeforeFieldInit
                );

            // The returned parameter builders go back to the processor, whose items then supply
            // GeneratedType, used below as each field's type.
            var genericParameters = typeBuilder.DefineGenericParameters(argsProcessor.GetGenericParametersNames());
            argsProcessor.AssignGenericParameters(genericParameters);

            argsProcessor.AssignFields((item) =>
            {
                // Private InitOnly fields can be written only by the constructor;
                // DebuggerBrowsable Never hides them from debugger views.
                var field = typeBuilder.DefineField(item.GenericFieldName, item.GeneratedType, FieldAttributes.Private | FieldAttributes.InitOnly);
                field.SetCustomAttribute(new CustomAttributeBuilder(
                    typeof(DebuggerBrowsableAttribute).GetConstructor(new[] { typeof(DebuggerBrowsableState) }), new object[] { DebuggerBrowsableState.Never }));
                return field;
            });

            var toStringBuilder = new System.Text.StringBuilder();

            for (int i = 0; i < PropertyNames.Length; i++)
            {
                var argument = argsProcessor[i];
                // For properties a and b the format yields "\{  a = {a},  b = {b} }": "\{" is a
                // literal brace in DebuggerDisplay syntax, while {a} is evaluated by the debugger.
                toStringBuilder.AppendFormat("{0} {1} = {{{1}}}", i == 0 ? @"\{ " : @", ", argument.Name);
            }
            toStringBuilder.Append(@" }");

            // The named Type argument sets the text shown in the debugger's type column.
            typeBuilder.SetCustomAttribute(new CustomAttributeBuilder(typeof(DebuggerDisplayAttribute).GetConstructor(new[] { typeof(string) }), new object[] { toStringBuilder.ToString() }, new PropertyInfo[] { typeof(DebuggerDisplayAttribute).GetProperty("Type") }, new object[] { "<Anonymous Type>" }));

            typeBuilder.SetCustomAttribute(new CustomAttributeBuilder(typeof(CompilerGeneratedAttribute).GetConstructor(Type.EmptyTypes), new object[0]));
            DefineConstructor(typeBuilder, argsProcessor);
            DefineProperties(typeBuilder, argsProcessor);
            DefineGetHashCode(typeBuilder, argsProcessor);
            DefineEquals(typeBuilder, argsProcessor);
            DefineToString(typeBuilder, argsProcessor);
            // Baking the type fixes its members; nothing can be added after this call.
            return typeBuilder.CreateType();
        }

        private void DefineToString(TypeBuilder typeBuilder, AnonymousArgumentProcessor argumentsProcessor)
        {
            // FamANDAssem | Family together equal MethodAttributes.Public; Virtual without NewSlot
            // reuses Object's slot, so this overrides Object.ToString.
            var attr = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig;
            var methodBuilder = typeBuilder.DefineMethod("ToString", attr, typeof(string), Type.EmptyTypes);
            methodBuilder.SetCustomAttribute(new CustomAttributeBuilder(typeof(DebuggerHiddenAttribute).GetConstructor(Type.EmptyTypes), new object[] { }));
            var generator = methodBuilder.GetILGenerator(3);
            generator.DeclareLocal(typeof(System.Text.StringBuilder));
            generator.DeclareLocal(typeof(string));
            // Local 0 holds the StringBuilder; each Append result is popped and local 0 reloaded,
            // so one builder reference is on the stack between steps.
            generator.Emit(OpCodes.Newobj, typeof(System.Text.StringBuilder).GetConstructor(Type.EmptyTypes));
            generator.Emit(OpCodes.Stloc_0);
            generator.Emit(OpCodes.Ldloc_0);

            var appendString = typeof(System.Text.StringBuilder).GetMethod("Append", new[] { typeof(string) });
            var appendObj = typeof(System.Text.StringBuilder).GetMethod("Append", new[] { typeof(object) });

            for (int i = 0; i < PropertyNames.Length; i++)
            {
                var argument = argumentsProcessor[i];

                // For fields a = 1 and b = "x" the emitted code builds "{ a = 1, b = x }".
                generator.Emit(OpCodes.Ldstr, (i == 0 ? "{ " : ", ") + argument.Name + " = ");
                generator.Emit(OpCodes.Callvirt, appendString);
                generator.Emit(OpCodes.Pop);
                generator.Emit(OpCodes.Ldloc_0);
                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldfld, argument.Field);
                // Box turns a value-type field into an object for Append(object); a reference-type
                // value is left as is, and a null one appends nothing.
                generator.Emit(OpCodes.Box, argument.GeneratedType);
                generator.Emit(OpCodes.Callvirt, appendObj);
                generator.Emit(OpCodes.Pop);
                generator.Emit(OpCodes.Ldloc_0);                
            }

            generator.Emit(OpCodes.Ldstr, " }");
            generator.Emit(OpCodes.Callvirt, appendString);
            generator.Emit(OpCodes.Pop);
            generator.Emit(OpCodes.Ldloc_0);

            // A virtual call to Object.ToString dispatches to StringBuilder's override; local 1
            // only stages the return value.
            generator.Emit(OpCodes.Callvirt, typeof(Object).GetMethod("ToString", Type.EmptyTypes));
            generator.Emit(OpCodes.Stloc_1);
            generator.Emit(OpCodes.Ldloc_1);
            generator.Emit(OpCodes.Ret);
        }

        private void DefineEquals(TypeBuilder typeBuilder, AnonymousArgumentProcessor argumentsProcessor)
        {
            var attr = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig;
            var methodBuilder = typeBuilder.DefineMethod("Equals", attr, typeof(bool), new[] { typeof(object) });
            methodBuilder.SetCustomAttribute(new CustomAttributeBuilder(typeof(DebuggerHiddenAttribute).GetConstructor(Type.EmptyTypes), new object[] { }));
            var generator = methodBuilder.GetILGenerator(3);
            generator.DeclareLocal(typeBuilder);
            generator.DeclareLocal(typeof(bool));
            // Local 0 becomes the argument cast to this type, or null when the argument is null or
            // of another type.
            generator.Emit(OpCodes.Ldarg_1);
            generator.Emit(OpCodes.Isinst, typeBuilder);
            generator.Emit(OpCodes.Stloc_0);
            generator.Emit(OpCodes.Ldloc_0);
            var label = generator.DefineLabel();
            var label2 = generator.DefineLabel();

            for (int i = 0; i < PropertyNames.Length; i++)
            {
                var argument = argumentsProcessor[i];

                // Each test pops the previous result: first the cast object, then the prior field
                // comparison. With properties a and b, a null cast or an unequal a jumps to label
                // and returns false; otherwise the result for b is returned.
                generator.Emit(OpCodes.Brfalse_S, label);

                // TypeBuilder.GetMethod is required because EqualityComparer is closed over a type
                // built on builder parameters, where ordinary reflection cannot look up members.
                var genericType = typeof(System.Collections.Generic.EqualityComparer<>).MakeGenericType(argument.GeneratedType);
                var getDefaultMethod = TypeBuilder.GetMethod(genericType, typeof(System.Collections.Generic.EqualityComparer<>).GetProperty("Default").GetGetMethod());
                generator.Emit(OpCodes.Call, getDefaultMethod);

                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldfld, argument.Field);
                generator.Emit(OpCodes.Ldloc_0);
                generator.Emit(OpCodes.Ldfld, argument.Field);

                var equalsMethod = TypeBuilder.GetMethod(genericType, typeof(System.Collections.Generic.EqualityComparer<>).GetMethod(
                    "Equals", new[] { typeof(System.Collections.Generic.EqualityComparer<>).GetGenericArguments()[0], typeof(System.Collections.Generic.EqualityComparer<>).GetGenericArguments()[0] }));
                generator.Emit(OpCodes.Callvirt, equalsMethod);
            }
            // Reaching here means every earlier test passed, so the last comparison result already
            // on the stack is returned.
            generator.Emit(OpCodes.Br_S, label2);
            generator.MarkLabel(label);
            generator.Emit(OpCodes.Ldc_I4_0);
            generator.MarkLabel(label2);
            generator.Emit(OpCodes.Stloc_1);
            generator.Emit(OpCodes.Ldloc_1);
            generator.Emit(OpCodes.Ret);
        }

        private void DefineGetHashCode(TypeBuilder typeBuilder, AnonymousArgumentProcessor argumentsProcessor)
        {
            var attr = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig;
            var methodBuilder = typeBuilder.DefineMethod("GetHashCode", attr, typeof(int), Type.EmptyTypes);
            methodBuilder.SetCustomAttribute(new CustomAttributeBuilder(typeof(DebuggerHiddenAttribute).GetConstructor(Type.EmptyTypes), new object[] { }));
            var generator = methodBuilder.GetILGenerator();
            generator.DeclareLocal(typeof(int));
            generator.DeclareLocal(typeof(int));
            // Local 0 starts at a fixed seed; with no properties the seed itself is returned.
            generator.Emit(OpCodes.Ldc_I4, -1688775704);
            generator.Emit(OpCodes.Stloc_0);

            for (int i = 0; i < PropertyNames.Length; i++)
            {
                var argument = argumentsProcessor[i];

                
                // Per property in order: hash = multiplier * hash +
                // EqualityComparer<T>.Default.GetHashCode(field). IL mul and add wrap on overflow
                // rather than throwing.
                generator.Emit(OpCodes.Ldc_I4, -1521134295);
                generator.Emit(OpCodes.Ldloc_0);
                generator.Emit(OpCodes.Mul);

                var genericType = typeof(System.Collections.Generic.EqualityComparer<>).MakeGenericType(argument.GeneratedType);
                var getDefaultMethod = TypeBuilder.GetMethod(genericType, typeof(System.Collections.Generic.EqualityComparer<>).GetProperty("Default").GetGetMethod());

                generator.Emit(OpCodes.Call, getDefaultMethod);

                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldfld, argument.Field);
                var getHashCodeMethod = TypeBuilder.GetMethod(genericType, typeof(System.Collections.Generic.EqualityComparer<>).GetMethod("GetHashCode", new[]{ typeof(System.Collections.Generic.EqualityComparer<>).GetGenericArguments()[0] }));

                generator.Emit(OpCodes.Callvirt, getHashCodeMethod);
                generator.Emit(OpCodes.Add);
                generator.Emit(OpCodes.Stloc_0);
            }
            generator.Emit(OpCodes.Ldloc_0);
            // Local 1 receives a copy, while the value returned is read from local 0; both hold
            // the same number.
            generator.Emit(OpCodes.Stloc_1);
            generator.Emit(OpCodes.Ldloc_0);
            generator.Emit(OpCodes.Ret);
        }

        private void DefineProperties(TypeBuilder typeBuilder, AnonymousArgumentProcessor argumentsProcessor)
        {
            // Public (see ToString), non-virtual and SpecialName, as property accessors are
            // marked.
            var attr = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.SpecialName;

            for (int i = 0; i < PropertyNames.Length; i++)
            {
                var argument = argumentsProcessor[i];

                // Each property is read-only: it only has a getter named get_<Name> that returns
                // the matching field.
                PropertyBuilder propertyBuilder = typeBuilder.DefineProperty(argument.Name, PropertyAttributes.HasDefault, argument.GeneratedType, null);
                MethodBuilder mb = typeBuilder.DefineMethod("get_" + argument.Name, attr, argument.GeneratedType, Type.EmptyTypes);
                ILGenerator gen = mb.GetILGenerator();
                gen.Emit(OpCodes.Ldarg_0);
                gen.Emit(OpCodes.Ldfld, argument.Field);
                gen.Emit(OpCodes.Ret);
                propertyBuilder.SetGetMethod(mb);
            }
        }

        private void DefineConstructor(TypeBuilder typeBuilder, AnonymousArgumentProcessor argumentsProcessor)
        {
            // Parameter types are the generic parameters in property order, so argument i + 1
            // feeds field i, argument 0 being this.
            var constructor = typeBuilder.DefineConstructor(MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig,
                                                           CallingConventions.Standard,
                                                           argumentsProcessor.GetGenericsParameters());
            constructor.SetCustomAttribute(new CustomAttributeBuilder(typeof(DebuggerHiddenAttribute).GetConstructor(Type.EmptyTypes), new object[] { }));
            for (int i = 0; i < PropertyNames.Length; i++)
            {
                // DefineParameter positions start at 1 because position 0 denotes the return
                // value.
                constructor.DefineParameter(i + 1, ParameterAttributes.None, argumentsProcessor[i].Name);
            }
            ILGenerator generator = constructor.GetILGenerator();
            generator.Emit(OpCodes.Ldarg_0);
            // Object's constructor runs on this before any field is stored.
            generator.Emit(OpCodes.Call, typeof(Object).GetConstructor(Type.EmptyTypes));

            for (int i = 0; i < PropertyNames.Length; i++)
            {
                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldarg, i + 1);
                generator.Emit(OpCodes.Stfld, argumentsProcessor[i].Field);
            }
            generator.Emit(OpCodes.Ret);
        }
    }
}
