// Stand-in for Dapper.Contrib.Extensions (not served by any registry here): the Table and Key
// attributes and InsertAsync, written on Dapper, with every value sent as a parameter.
namespace Dapper.Contrib.Extensions
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;

    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string tableName)
        {
            Name = tableName;
        }

        public string Name { get; set; }
    }

    /// <summary>
    /// Marks the column the database generates; InsertAsync leaves it out and returns its value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
    }

    public static class SqlMapperExtensions
    {
        public static Task<int> InsertAsync<T>(this IDbConnection connection, T entityToInsert, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            var type = typeof(T);
            var table = type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name + "s";
            var columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetCustomAttribute<KeyAttribute>() == null)
                .Select(p => p.Name)
                .ToList();
            var sql = $"INSERT INTO [{table}] ({string.Join(", ", columns.Select(c => "[" + c + "]"))}) " +
                      $"VALUES ({string.Join(", ", columns.Select(c => "@" + c))}); SELECT CAST(SCOPE_IDENTITY() AS INT)";
            return connection.ExecuteScalarAsync<int>(sql, entityToInsert, transaction, commandTimeout);
        }
    }
}
