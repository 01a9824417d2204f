/*
 * Logs each notification as a database row instead of delivering it. Initialize stores the config,
 * uses its Settings string as the SQL connection string and copies the enabled flag. SendAsync
 * then inserts one NotificationTable row with Dapper.Contrib. Initialize must run first, because
 * the row takes its recipients, subject and template name from the stored config.
 */
namespace GardaVia.Notification.Senders
{
    using Abstractions;
    using Config;
    using Dapper.Contrib.Extensions;
    using Models;
    using Newtonsoft.Json;
    using System;
    using System.Data.SqlClient;
    using System.Threading.Tasks;

    public class DatabaseNotificationSender : INotificationSender
    {
        private string? _connStr;
        private NotificationSenderConfig? _config;

        public string Name { get; set; } = "Database";
        public bool IsEnabled { get; set; }

        public void Initialize(NotificationSenderConfig config)
        {
            _config = config;
            _connStr = config.Settings.ToString();
            IsEnabled = config.Enabled;

        }

        public async Task SendAsync(NotificationData data, string message)
        {
            if (!IsEnabled)
            {
                return;
            }

            using var conn = new SqlConnection(_connStr);
            // Message is written onto the caller's data object before serializing. It therefore
            // ends up in the Data column JSON and stays set on that object afterwards.
            data.Message = message;
            var entry = new NotificationTable
            {
                TimestampUtc = DateTime.UtcNow,
                Recipients = string.Join(";", _config.Recipients),
                ClientSystem = data.ClientSystem,
                SystemType = data.SystemType,
                Status = data.Status,
                Subject = _config.TemplateConfig.Subject,
                TemplateName = _config.TemplateConfig.Name,
                Data = JsonConvert.SerializeObject(data)
            };

            await conn.InsertAsync(entry).ConfigureAwait(false);
        }
    }
}
