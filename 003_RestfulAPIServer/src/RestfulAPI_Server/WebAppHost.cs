using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using RestfulAPI_Server.Web;

namespace RestfulAPI_Server;

/// <summary>
/// Runs the REST server that the docks call (HTTPS on port 8000). A start that fails sets
/// RestfulAPI_Fail_Flag and RestfulAPI_Fail_Message instead of throwing.
/// </summary>
public class WebAppHost
{
    public const int HttpsPort = 8000;

    public static WebAppHost WebAppHost_Interface { get; set; }
    public static bool RestfulAPI_Fail_Flag { get; set; } = false;
    public static string RestfulAPI_Fail_Message { get; set; } = "";

    private readonly CallbackLoggerProvider _loggerProvider;
    private WebApplication? _app;

    public WebAppHost(MessageDispatcher messageDispatcher, CallbackLoggerProvider loggerProvider)
    {
        _loggerProvider = loggerProvider;
    }

    public async Task StartAsync(X509Certificate2 certificate)
    {
        try
        {
            // MVC loads the application name as an assembly, so it must be this one.
            _app = await WebAppHostProgram.CreateWebApp(0, HttpsPort, typeof(WebAppHostProgram).Assembly.GetName().Name, certificate, _loggerProvider);
            await _app.StartAsync();
        }
        catch (Exception error)
        {
            _app = null;
            RestfulAPI_Fail_Flag = true;
            RestfulAPI_Fail_Message = error.Message;
        }
    }

    /// <summary>
    /// Stops the running server and starts it again on the current RestfulAPI_ServerIP.
    /// </summary>
    public async Task ReStartAsync(X509Certificate2 certificate)
    {
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            _app = null;
        }
        await StartAsync(certificate);
    }
}
