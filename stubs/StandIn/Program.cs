// Stand-in servers (see README.md): one ASP.NET Core app that plays the OpenAccess REST API and its
// event bridge, the C-CURE web API and its live events, the Kong and Apigee token endpoints, a Slack
// web hook receiver and an SMTP sink. Start: dotnet run --project stubs/StandIn -- --urls http://127.0.0.1:5080
namespace StandIn
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.Extensions.Logging;

    public class Program
    {
        public static void Main(string[] args)
        {
            StandInServer.Build(args).Run();
        }
    }

    /// <summary>
    /// Builds the app; tests start it in-process with --urls http://127.0.0.1:0 and read what it kept.
    /// </summary>
    public static class StandInServer
    {
        public static WebApplication Build(string[] args, StandInLog log = null)
        {
            log ??= new StandInLog();
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Use(async (ctx, next) =>
            {
                log.Write($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString}");
                await next();
            });
            var smtpPort = int.TryParse(app.Configuration["smtp"], out var p) ? p : 2525;
            // Each part maps its own routes.
            Mail.Map(app, log, smtpPort);
            GatewayTokens.Map(app, log);
            OpenAccessApi.Map(app, log);
            CCureApi.Map(app, log);
            return app;
        }
    }

    /// <summary>
    /// One line to stdout for every request, event and mail, kept for in-process tests to read.
    /// </summary>
    public class StandInLog
    {
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public void Write(string line)
        {
            Lines.Enqueue(line);
            Console.WriteLine(line);
        }
    }
}
