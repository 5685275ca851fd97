using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// Reflection helpers that turn CLR types and values into the host's entity model: collection
    /// and dictionary shapes, type ids, entity members, enum wire values and entity values.
    /// </summary>
    public static class SOLNOTECEntityConvert
    {
        /// <summary>
        /// The item type of an array or enumerable, or null for strings, dictionaries and
        /// anything else.
        /// </summary>
        public static Type itemType(Type type)
        {
            if (type == typeof(string) || isDictionary(type)) return null;
            if (type.IsArray) return type.GetElementType();
            var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable?.GetGenericArguments()[0];
        }

        public static bool isDictionary(Type type)
        {
            return typeof(IDictionary).IsAssignableFrom(type) || keyValueType(type) != null;
        }

        /// <summary>
        /// KeyValuePair of a generic dictionary's key and value types, or null.
        /// </summary>
        public static Type keyValueType(Type type)
        {
            var dictionary = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IDictionary<,>) ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
            return dictionary == null ? null : typeof(KeyValuePair<,>).MakeGenericType(dictionary.GetGenericArguments());
        }

        /// <summary>
        /// True for classes and structs that the entity model describes member by member.
        /// </summary>
        public static bool isObject(Type type)
        {
            return !type.IsPrimitive && !type.IsEnum && type != typeof(string) && type != typeof(decimal)
                && type != typeof(DateTime) && type != typeof(TimeSpan) && type != typeof(object);
        }

        /// <summary>
        /// The id given by the type's EntityDataType attribute, else its camel-cased name.
        /// </summary>
        public static string typeId(Type type)
        {
            var id = type.GetCustomAttribute<EntityDataTypeAttribute>()?.Id;
            if (!string.IsNullOrEmpty(id)) return id;
            var name = type.Name.Split('`')[0];
            if (type.IsGenericType) name += string.Concat(type.GetGenericArguments().Select(t => t.Name.Split('`')[0]));
            return camelCase(name);
        }

        /// <summary>
        /// The entity members of a type by entity name: the properties and fields marked with
        /// EntityProperty, or every public property when none is marked.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, MemberInfo>> members(Type type)
        {
            var all = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>()
                .Concat(type.GetFields(BindingFlags.Public | BindingFlags.Instance)).ToList();
            var marked = all.Where(m => m.GetCustomAttribute<EntityPropertyAttribute>() != null).ToList();
            var chosen = marked.Count > 0 ? marked : all.OfType<PropertyInfo>().Cast<MemberInfo>().ToList();
            return chosen.Select(m => new KeyValuePair<string, MemberInfo>(m.GetCustomAttribute<EntityPropertyAttribute>()?.Id ?? camelCase(m.Name), m));
        }

        public static Type memberType(MemberInfo member)
        {
            return (member as PropertyInfo)?.PropertyType ?? (member as FieldInfo)?.FieldType;
        }

        /// <summary>
        /// The id an enum member carries on the wire through EntityProperty, or null when it has
        /// none.
        /// </summary>
        public static string wireValue(Type enumType, string name)
        {
            var id = enumType.GetField(name)?.GetCustomAttribute<EntityPropertyAttribute>()?.Id;
            return string.IsNullOrEmpty(id) ? null : id;
        }

        public static string camelCase(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// The entity value type, item value type, type id and item type id that describe a
        /// property of the given CLR type.
        /// </summary>
        public static void describe(Type type, out DriverEntityValueType valueType, out DriverEntityValueType itemValueType, out string typeRef, out string itemTypeRef)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            itemValueType = DriverEntityValueType.None;
            typeRef = null;
            itemTypeRef = null;
            var item = itemType(type);
            if (isDictionary(type))
            {
                valueType = DriverEntityValueType.Dictionary;
                var pair = keyValueType(type);
                if (pair != null) describe(pair.GetGenericArguments()[1], out itemValueType, out _, out itemTypeRef, out _);
            }
            else if (item != null)
            {
                valueType = DriverEntityValueType.Array;
                describe(item, out itemValueType, out _, out itemTypeRef, out _);
            }
            else if (type == typeof(bool)) valueType = DriverEntityValueType.Boolean;
            else if (type == typeof(string)) valueType = DriverEntityValueType.String;
            else if (type.IsEnum) { valueType = DriverEntityValueType.String; typeRef = typeId(type); }
            else if (isObject(type)) { valueType = DriverEntityValueType.Object; typeRef = typeId(type); }
            else valueType = DriverEntityValueType.Number;
        }

        /// <summary>
        /// The type definitions registered on the owner's entity.
        /// </summary>
        public static IDictionary<string, DriverEntityTypeDefinition> lookupFor(ICPLLCOwner owner)
        {
            return owner?.Entity?.TypeReferences;
        }

        public static DriverEntityTypeDefinition find(IDictionary<string, DriverEntityTypeDefinition> lookup, string id)
        {
            return lookup != null && id != null && lookup.TryGetValue(id, out var found) ? found : null;
        }

        /// <summary>
        /// Wraps a value for the host, converted to the given type when one is named; enums go as
        /// their wire value or camel-cased name, and null stays null.
        /// </summary>
        public static DriverEntityValue? toValue(object value, Type type)
        {
            if (value == null) return null;
            if (type != null) value = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            if (value is Enum) value = wireValue(value.GetType(), value.ToString()) ?? camelCase(value.ToString());
            return new DriverEntityValue(value);
        }
    }
}
