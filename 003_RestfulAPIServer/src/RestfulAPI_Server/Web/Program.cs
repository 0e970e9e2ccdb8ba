using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RestfulAPI_SimDatabase;

namespace RestfulAPI_Server.Web;
using Microsoft.AspNetCore.Http;

public static class RestfulAPI_ServerIP
{
    public static IPAddress ServerIP { get; set; } = IPAddress.Loopback;
}
public class WebAppHostProgram
{
    // 發生攔截時紀錄歷史資訊
    private static ConcurrentDictionary<string, int> _ipConnectionCounts = new ConcurrentDictionary<string, int>();
    // 紀錄被攔截時刻
    private static ConcurrentDictionary<string, DateTime> _bannedIps = new ConcurrentDictionary<string, DateTime>();

    /// <summary>
    /// Told of every request that reaches the server: the address it came from and its path. The app
    /// hands it to its network diagnostic log.
    /// </summary>
    public static Action<string, string>? RequestReceived;

    public static async Task<WebApplication> CreateWebApp(int httpPort, int httpsPort, string applicationName, X509Certificate2 certificate, CallbackLoggerProvider loggerProvider)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions() { ApplicationName = applicationName });
        // https://learn.microsoft.com/zh-tw/aspnet/core/fundamentals/servers/kestrel/options?view=aspnetcore-6.0#listenoptionsconnectionloggingenabled
        builder.WebHost.ConfigureKestrel((context, serverOptions) =>
        {
            serverOptions.Limits.MaxConcurrentConnections = 65534;
            serverOptions.Limits.MaxConcurrentUpgradedConnections = 1000;
            serverOptions.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(20);

            serverOptions.ListenLocalhost(httpsPort, listenOptions =>
            {
                // Configure endpoint defaults
                listenOptions.Protocols = HttpProtocols.Http1AndHttp2;

                // Configure HTTPS with the signed certificate
                listenOptions.UseHttps(certificate);
            });
            // ListenLocalhost already holds 127.0.0.1 and ::1 on this port.
            if (!RestfulAPI_ServerIP.ServerIP.Equals(IPAddress.Loopback) && !RestfulAPI_ServerIP.ServerIP.Equals(IPAddress.IPv6Loopback))
            {
                serverOptions.Listen(RestfulAPI_ServerIP.ServerIP, httpsPort, listenOptions =>
                {
                    // Configure endpoint defaults
                    listenOptions.Protocols = HttpProtocols.Http1AndHttp2;

                    // Configure HTTPS with the signed certificate
                    listenOptions.UseHttps(certificate);
                });
            }
        });
        builder.Services.AddMvc().AddApplicationPart(typeof(WebAppHostProgram).GetTypeInfo().Assembly);

        // Web的Log全部不顯示
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(LogLevel.None);

        WebApplication app = builder.Build();

        // Configure the HTTP request pipeline.
        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error");
        }

        app.UseStaticFiles();
        app.UseRouting();

        app.Use(async (context, next) =>
        {
            RequestReceived?.Invoke(context.Connection.RemoteIpAddress?.ToString(), context.Request.Path);
            if (!SimulationDatabase.RestfulAPIDebugLogEnable)
            {
                await next();
                return;
            }

            // 启用请求体的缓冲功能
            context.Request.EnableBuffering();
            
            // 读取请求信息
            var method = context.Request.Method;
            var url = context.Request.Path + context.Request.QueryString;
            var authHeader = context.Request.Headers.Authorization.ToString();
            if (!string.IsNullOrEmpty(authHeader))
                authHeader = authHeader.Contains(' ') ? authHeader.Split(' ')[0] + " [REDACTED]" : "[REDACTED]";
            var rangeHeader = context.Request.Headers.Range.ToString();
            var requestBody = "";

            // 读取请求体
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8, true, -1, true))
            {
                requestBody = await reader.ReadToEndAsync();
                // 回到流的起始位置，以便后续中间件或终结点可以读取请求体
                context.Request.Body.Position = 0;
            }

            // 继续处理请求
            var originalBodyStream = context.Response.Body;
            using (var responseBody = new MemoryStream())
            {
                context.Response.Body = responseBody;

                await next();

                // 读取原始响应体
                context.Response.Body.Position = 0;
                var responseBodyText = await new StreamReader(context.Response.Body).ReadToEndAsync();

                // 恢复响应体位置
                context.Response.Body.Position = 0;

                // 写入文件
                try
                {
                    var fileName = DateTime.Now.ToString("yyyyMMdd") + ".txt";
                    var logFilePath = Path.Combine(SimulationDatabase.DebugLogPath, fileName);
                    var separator = new string('-', 50);
                    var logInfo = $"{separator}{Environment.NewLine}" +
                                $"[{DateTime.Now:HH:mm:ss}] RestfulAPI Server Intercepting{Environment.NewLine}" +
                                $"Method : {method}{Environment.NewLine}" +
                                $"URL    : {url}{Environment.NewLine}" +
                                $"Auth   : {authHeader}{Environment.NewLine}" +
                                $"Range  : {rangeHeader}{Environment.NewLine}" +
                                $"ReqBody: {requestBody}{Environment.NewLine}" +
                                $"{separator}{Environment.NewLine}" +
                                $"Status : {context.Response.StatusCode}{Environment.NewLine}" +
                                $"ResBody: {responseBodyText}{Environment.NewLine}" +
                                $"{separator}{Environment.NewLine}{Environment.NewLine}";
                    File.AppendAllText(logFilePath, logInfo);
                }
                catch (Exception)
                {
                }

                // 将响应体的副本写回原始响应流
                await responseBody.CopyToAsync(originalBodyStream);
            }
        });
        app.MapControllers();
        return app;
    }
}
