/*
 * Reflection helpers on Type and MemberInfo. They build readable names for generic types, read
 * generic arguments, list public members, test open-generic assignability, and sort types into
 * coarse categories (fundamental, dictionary, list). Each method works alone and none keeps state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PrideRen
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Builds names recursively from short type names; for example, Dictionary&lt;string,
        /// List&lt;int&gt;&gt; gives Dictionary&lt;String,List&lt;Int32&gt;&gt;. Nested arguments
        /// always include their own arguments, whatever includeArgs is.
        /// </summary>
        public static string ClearName(this Type t, bool includeArgs = true)
        {
            if (!t.IsGenericType)
                return t.Name;
            string typeName = t.Name;
            // Generic type names carry an arity suffix after a backtick, so "Dictionary`2" is cut
            // to "Dictionary"; a nested type of a generic, such as List<int>.Enumerator, has none.
            if (typeName.IndexOf('`') >= 0)
                typeName = typeName.Substring(0, typeName.IndexOf('`'));
            if (includeArgs)
            {
                string args = string.Join(",", t.GetGenericArguments().Select(argType => ClearName(argType)).ToArray());
                return string.Format("{0}<{1}>", typeName, args);
            }
            else
                return typeName;
        }

        /// <summary>
        /// Returns an empty string instead of throwing for a non-generic type or an index outside
        /// the argument list; GetGenericArgType returns null in the same cases.
        /// </summary>
        public static string GetGenericArg(this Type t, int index)
        {
            if (!t.IsGenericType)
                return string.Empty;
            string[] args = t.GetGenericArguments().Select(argType => ClearName(argType)).ToArray();
            if (index < 0 || index >= args.Length)
                return string.Empty;
            return args[index];
        }

        /// <summary>
        /// For example, Dictionary&lt;string,int&gt; gives &lt;String,Int32&gt;, and a non-generic
        /// type gives an empty string.
        /// </summary>
        public static string GetGenericArgs(this Type t)
        {
            if (!t.IsGenericType)
                return string.Empty;
            string args = string.Join(",", t.GetGenericArguments().Select(argType => ClearName(argType)).ToArray());
            return string.Format("<{0}>", args);
        }

        public static Type GetGenericArgType(this Type t, int index)
        {
            if (!t.IsGenericType)
                return null;
            Type[] genericArgs = t.GetGenericArguments();
            if (index < 0 || index >= genericArgs.Length)
                return null;
            return genericArgs[index];
        }

        /// <summary>
        /// Only public members are listed, properties first and then fields. A property counts only
        /// if it is both readable and writable, and a null type gives an empty list.
        /// </summary>
        public static List<MemberInfo> GetFieldsAndProperties(this Type type, bool includeStatic = false)
        {
            List<MemberInfo> targetMembers = new List<MemberInfo>();
            if (type == null)
                return targetMembers;
            var flags = BindingFlags.Instance | BindingFlags.Public;
            if (includeStatic)
                flags |= BindingFlags.Static;
            var props = type.GetProperties(flags).Where(pi => pi.CanRead && pi.CanWrite).ToArray();
            var fields = type.GetFields(flags);
            targetMembers.AddRange(props);
            targetMembers.AddRange(fields);
            return targetMembers;
        }

        /// <summary>
        /// Matches an open generic definition against the type itself, its generic definition, its
        /// interfaces and then each base type in turn. For example, a class deriving from
        /// Base&lt;int&gt; matches Base&lt;&gt; through the base-type step. The recursion ends when
        /// BaseType is null, which returns false at the null check.
        /// </summary>
        public static bool IsAssignableToGenericType(this Type givenType, Type genericType)
        {
            if (givenType == null || genericType == null)
                return false;
            
            return givenType == genericType
              || givenType.MapsToGenericTypeDefinition(genericType)
              || givenType.HasInterfaceThatMapsToGenericTypeDefinition(genericType)
              || givenType.BaseType.IsAssignableToGenericType(genericType);
        }
        private static bool HasInterfaceThatMapsToGenericTypeDefinition(this Type givenType, Type genericTypeDefinition)
        {
            return givenType
              .GetInterfaces()
              .Where(it => it.IsGenericType)
              .Any(it => it.GetGenericTypeDefinition() == genericTypeDefinition);
        }

        private static bool MapsToGenericTypeDefinition(this Type givenType, Type genericTypeDefinition)
        {
            // Only an open definition such as List<> can match here; a closed type like List<int>
            // makes this false.
            return genericTypeDefinition.IsGenericTypeDefinition
              && givenType.IsGenericType
              && givenType.GetGenericTypeDefinition() == genericTypeDefinition;
        }

        public static bool IsFundamental(this Type t)
        {
            // Primitive covers the built-in numeric types, bool and char, but not decimal or
            // enums, so those return false.
            return t.IsPrimitive
                || t == typeof(string)
                || t == typeof(DateTime);
        }

        public static bool IsDictionary(this Type type)
        {
            // Non-generic types match any IDictionary implementation, such as Hashtable. Generic
            // types match only Dictionary<,> itself, so SortedDictionary<,> gives false.
            if (!type.IsGenericType) return typeof(global::System.Collections.IDictionary).IsAssignableFrom(type);
            Type typeDefinition = type.GetGenericTypeDefinition();
            return typeDefinition != null
                && typeDefinition == typeof(Dictionary<,>);
        }

        public static bool IsList(this Type type)
        {
            // Arrays are not generic but implement IList, so int[] counts as a list; generic types
            // match only List<>.
            if (!type.IsGenericType) return typeof(global::System.Collections.IList).IsAssignableFrom(type);
            Type typeDefinition = type.GetGenericTypeDefinition();
            return typeDefinition != null
                && typeDefinition == typeof(List<>);
        }

        public static bool IsCollection(this Type type, out bool isList)
        {
            // The dictionary test runs first, so isList is set only for list types.
            isList = false;
            if (IsDictionary(type))
                return true;
            if (IsList(type))
            {
                isList = true;
                return true;
            }
            return false;
        }

        public static Type GetUnderlyingType(this MemberInfo member)
        {
            // Constructors, nested types and any other member kind throw ArgumentException.
            switch (member.MemberType)
            {
                case MemberTypes.Event:
                    return ((EventInfo)member).EventHandlerType;
                case MemberTypes.Field:
                    return ((FieldInfo)member).FieldType;
                case MemberTypes.Method:
                    return ((MethodInfo)member).ReturnType;
                case MemberTypes.Property:
                    return ((PropertyInfo)member).PropertyType;
                default:
                    throw new ArgumentException
                    (
                    "Input MemberInfo must be if type EventInfo, FieldInfo, MethodInfo, or PropertyInfo"
                    );
            }
        }
    }
}
