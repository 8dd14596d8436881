// Plain stand-in for the DSS serializer: states and bodies to XML and back. A [DataContract]
// type gives its [DataMember] fields and properties; any other type its public fields and
// read-write properties. Not the real runtime.
namespace Microsoft.Dss.Core
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Xml;
    using System.Xml.Linq;
    using Microsoft.Dss.Core.Attributes;

    public static class DataXml
    {
        public static string Write(object value)
        {
            return value == null ? "<null />" : ToElement(value.GetType().Name, value, value.GetType()).ToString();
        }

        public static object Read(Type type, string xml)
        {
            return FromElement(XElement.Parse(xml), type);
        }

        private static XElement ToElement(string name, object value, Type declared)
        {
            XElement element = new XElement(XmlConvert.EncodeLocalName(name));
            if (value == null)
                return element;
            Type type = value.GetType();
            if (type != declared && !declared.IsValueType && !IsList(declared))
                element.SetAttributeValue("type", type.AssemblyQualifiedName);
            if (IsText(type))
            {
                element.Value = ToText(value);
            }
            else if (IsList(type))
            {
                Type item = ItemType(type);
                foreach (object o in (IEnumerable)value)
                    element.Add(ToElement(o == null ? item.Name : o.GetType().Name, o, item));
            }
            else
            {
                foreach (MemberInfo member in Members(type))
                {
                    object memberValue = Get(member, value);
                    if (memberValue != null)
                        element.Add(ToElement(member.Name, memberValue, TypeOf(member)));
                }
            }

            return element;
        }

        private static object FromElement(XElement element, Type type)
        {
            XAttribute typeName = element.Attribute("type");
            if (typeName != null)
                type = Type.GetType(typeName.Value, true);
            if (IsText(type))
                return FromText(element.Value, type);
            if (IsList(type))
            {
                Type item = ItemType(type);
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
                foreach (XElement child in element.Elements())
                    list.Add(FromElement(child, item));
                if (!type.IsArray)
                    return list;
                Array array = Array.CreateInstance(item, list.Count);
                list.CopyTo(array, 0);
                return array;
            }

            object value = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            foreach (MemberInfo member in Members(type))
            {
                XElement child = element.Element(XmlConvert.EncodeLocalName(member.Name));
                if (child != null)
                    Set(member, value, FromElement(child, TypeOf(member)));
            }

            return value;
        }

        private static bool IsText(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(TimeSpan);
        }

        private static bool IsList(Type type)
        {
            return type != typeof(string) && typeof(IList).IsAssignableFrom(type);
        }

        private static Type ItemType(Type type)
        {
            return type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
        }

        private static string ToText(object value)
        {
            if (value is bool)
                return (bool)value ? "true" : "false";
            IFormattable formattable = value as IFormattable;
            return formattable != null && !(value is Enum) ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        private static object FromText(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text.Trim(), true);
            if (type == typeof(Guid))
                return new Guid(text);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }

        private static IEnumerable<MemberInfo> Members(Type type)
        {
            bool contract = type.IsDefined(typeof(DataContractAttribute), false);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | (contract ? BindingFlags.NonPublic : 0);
            List<MemberInfo> members = new List<MemberInfo>();
            HashSet<string> names = new HashSet<string>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                bool tContract = t.IsDefined(typeof(DataContractAttribute), false);
                foreach (MemberInfo member in t.GetMembers(flags | BindingFlags.DeclaredOnly))
                {
                    PropertyInfo property = member as PropertyInfo;
                    bool usable = member is FieldInfo
                        || (property != null && property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0);
                    bool wanted = tContract ? member.IsDefined(typeof(DataMemberAttribute), true) : (contract ? member.IsDefined(typeof(DataMemberAttribute), true) : true);
                    if (usable && wanted && !((member as FieldInfo) != null && ((FieldInfo)member).IsInitOnly) && names.Add(member.Name))
                        members.Add(member);
                }
            }

            return members;
        }

        private static Type TypeOf(MemberInfo member)
        {
            FieldInfo field = member as FieldInfo;
            return field != null ? field.FieldType : ((PropertyInfo)member).PropertyType;
        }

        private static object Get(MemberInfo member, object target)
        {
            FieldInfo field = member as FieldInfo;
            return field != null ? field.GetValue(target) : ((PropertyInfo)member).GetValue(target, null);
        }

        private static void Set(MemberInfo member, object target, object value)
        {
            FieldInfo field = member as FieldInfo;
            if (field != null)
                field.SetValue(target, value);
            else
                ((PropertyInfo)member).SetValue(target, value, null);
        }
    }
}
