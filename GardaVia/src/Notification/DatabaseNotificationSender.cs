/*
 * Records each notification as a database row. Every SendAsync call opens its own SqlConnection
 * from the stored connection string, fills a NotificationTable row from the client's name, type,
 * recipients and template settings, and inserts it with Dapper.Contrib.
 */
using GardaVia.Notification.Abstractions;
using Dapper.Contrib.Extensions;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using GardaVia.Notification.Models;

namespace GardaVia.Notification
{
    public class DatabaseNotificationSender : INotificationSender
    {
        private readonly string _ConnStr;
        public string Name { get; set; } = "Database";

        public DatabaseNotificationSender(string connStr)
        {
            _ConnStr = connStr;
        }

        public async Task SendAsync(NotifyingClientSystem client, NotificationStatus reason, string message)
        {
            using (var conn = new SqlConnection(_ConnStr))
            {
                // Recipients are joined with semicolons, so a list of "a" and "b" is stored as
                // "a;b", and an empty list becomes an empty string.
                var row = new NotificationTable
                {
                    TimestampUtc = DateTime.UtcNow,
                    Recipients = string.Join(";", client.Config.Recipients),
                    ClientSystem = client.Name,
                    SystemType = client.ClientType,
                    Status = reason,
                    Subject = client.Config.TemplateConfig.Subject,
                    TemplateName = client.Config.TemplateConfig.Name,
                };
                var data = new NotificationData
                {
                    ClientSystem = client.Name,
                    Errors = client.GetMessages(),
                    Message = message,
                    Status = reason,
                };
                // The status, message and client messages go into the Data column as a single JSON
                // string, beside the separate status and client columns.
                row.Data = JsonConvert.SerializeObject(data);
                await conn.InsertAsync(row).ConfigureAwait(false);
            }
        }
    }
}
