/*
 * Builds an object of type T from a DataRow by copying each column into the matching public
 * property and converting the value to that property's type. ToObject walks the row's columns,
 * GetProperty picks the property by exact name or else by a DisplayAttribute whose Name equals the
 * column name, and ChangeType converts through Convert.ChangeType, unwrapping Nullable<> first.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Reflection;

namespace TaldeRia.Core
{
    public static class DataRowExtentions
    {
        public static T ToObject<T>(this DataRow dataRow) where T : new()
        {
            T item = new T();

            foreach (DataColumn column in dataRow.Table.Columns)
            {
                PropertyInfo property = GetProperty(typeof(T), column.ColumnName);

                // A column with no matching property, a database null, or a value whose text is
                // "NULL" is skipped, so that property keeps the default it got from new T().
                if (property != null && dataRow[column] != DBNull.Value && dataRow[column].ToString() != "NULL")
                {
                    property.SetValue(item, ChangeType(dataRow[column], property.PropertyType), null);
                }
            }

            return item;
        }

        private static PropertyInfo GetProperty(Type type, string attributeName)
        {
            PropertyInfo property = type.GetProperty(attributeName);

            if (property != null)
            {
                return property;
            }

            return type.GetProperties().Where(p => p.IsDefined(typeof(DisplayAttribute), false) && p.GetCustomAttributes(typeof(DisplayAttribute), false).Cast<DisplayAttribute>().Single().Name == attributeName).FirstOrDefault();
        }

        public static object ChangeType(object value, Type type)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {
                if (value == null)
                    return null;

                return Convert.ChangeType(value, Nullable.GetUnderlyingType(type));
            }
            else
            {
                return Convert.ChangeType(value, type);
            }
        }
    }
}
