// Stand-in for the Dapper.Contrib package (not served by the package registry here): only the
// attributes and the Insert/Update connection extensions that TaldeRia calls, built on Dapper.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Dapper.Contrib.Extensions
{
    /// <summary>Name of the table an entity is written to.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string tableName) { Name = tableName; }
        public string Name { get; set; }
    }

    /// <summary>Identity key: left out of INSERT, used as the WHERE of UPDATE.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute { }

    /// <summary>Write(false) leaves the property out of INSERT and UPDATE.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class WriteAttribute : Attribute
    {
        public WriteAttribute(bool write) { Write = write; }
        public bool Write { get; }
    }

    public static class SqlMapperExtensions
    {
        /// <summary>Inserts the entity and returns the new identity value.</summary>
        public static long Insert<T>(this IDbConnection connection, T entityToInsert, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            Type type = typeof(T);
            List<PropertyInfo> columns = WrittenProperties(type).Where(p => !IsKey(p)).ToList();
            string sql = "insert into " + TableName(type) + " (" + string.Join(", ", columns.Select(p => "[" + p.Name + "]")) + ") values ("
                + string.Join(", ", columns.Select(p => "@" + p.Name)) + ");select SCOPE_IDENTITY() id";
            object id = connection.ExecuteScalar(sql, entityToInsert, transaction, commandTimeout);
            return id == null || id is DBNull ? 0 : Convert.ToInt64(id);
        }

        /// <summary>Writes the other columns of the row whose key matches; true when a row changed.</summary>
        public static bool Update<T>(this IDbConnection connection, T entityToUpdate, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            Type type = typeof(T);
            List<PropertyInfo> keys = type.GetProperties().Where(IsKey).ToList();
            if (keys.Count == 0) throw new ArgumentException("Entity must have at least one [Key] property");
            List<PropertyInfo> columns = WrittenProperties(type).Where(p => !IsKey(p)).ToList();
            string sql = "update " + TableName(type) + " set " + string.Join(", ", columns.Select(p => "[" + p.Name + "] = @" + p.Name))
                + " where " + string.Join(" and ", keys.Select(p => "[" + p.Name + "] = @" + p.Name));
            return connection.Execute(sql, entityToUpdate, transaction, commandTimeout) > 0;
        }

        private static bool IsKey(PropertyInfo p) => p.GetCustomAttribute<KeyAttribute>() != null;

        private static IEnumerable<PropertyInfo> WrittenProperties(Type type) =>
            type.GetProperties().Where(p => p.CanRead && p.GetCustomAttribute<WriteAttribute>()?.Write != false);

        private static string TableName(Type type) => type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name;
    }
}
