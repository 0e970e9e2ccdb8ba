using PropertyChanged;
using Realms;
using SmartDockShared.Http;

namespace SmartDockShared.Models;

/// <summary>
/// Represents a server configuration for the application, including connection details and usage status.
/// </summary>
/// <remarks>Use this class to manage server endpoints that the application can connect to, either local or
/// remote. Each instance encapsulates the connection URL, port, type (local or remote), and usage state. This class
/// is typically used for configuration management and to determine which server to use for data transfer
/// operations.</remarks>
public class Server : RealmObject
{
    /// <summary>
    /// Gets the type of server represented by this instance.
    /// </summary>
    public ServerType ServerType
    {
        // The enum is stored through the persisted integer ServerTypeId, so an integer with no
        // matching member casts through unchanged.
        get => (ServerType)ServerTypeId;
        internal set => ServerTypeId = (int)value;
    }
    
    /// <summary>
    /// Gets the numeric identifier that represents the type of server.
    /// </summary>
    [DoNotNotify]
    public int ServerTypeId { get; private set; } // ServerType as int
    
    /// <summary>
    /// Gets the URL associated with the API.
    /// </summary>
    [DoNotNotify]
    public string Url { get; internal set; }      // Local ip or URL

    /// <summary>
    /// Gets the network port number.
    /// </summary>
    [DoNotNotify]
    public int Port { get; internal set; }
    
    /// <summary>
    /// Gets the version string for the server or client.
    /// </summary>
    [DoNotNotify]
    public string Version { get; internal set; }
    
    /// <summary>
    /// Gets a value indicating whether the object is currently in use.
    /// </summary>
    [DoNotNotify]
    public bool IsUsing { get; internal set; }
    
    /// <summary>
    /// Asynchronously updates the URL and port for the current server instance.
    /// </summary>
    public async Task UpdateUrlAsync(string url, int port)
    {
        if (!IsValid)
            throw new InvalidOperationException("The data is invalid.");
            
        // Local entries are refused before the URL or port is checked.
        if (ServerType == ServerType.Default)
            throw new InvalidOperationException("The default server cannot be modified.");
        
        // Validar la URL con Uri.TryCreate
        if (!Uri.TryCreate(url, UriKind.Absolute, out var validUrl) || 
            (validUrl.Scheme != Uri.UriSchemeHttp && validUrl.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("The url is invalid, must start with https://.");
        }

        // Validar el puerto
        if (port <= 0 || port >= 65535)
        {
            // Only ports 1 through 65534 are accepted.
            throw new InvalidOperationException("The port is not valid.");
        }
        
        await Realm.WriteAsync(() =>
        {
            // The object can be removed before the write runs, so validity is checked again here
            // and the write is skipped.
            if (!IsValid)
                return;
                
            Url = url;
            Port = port;
        });
    }
    
    /// <summary>
    /// Asynchronously fetches the latest server configuration data and updates the corresponding properties.
    /// </summary>
    public async Task FetchDataAsync()
    {
        // Unlike the other methods, a deleted or detached object is ignored here rather than
        // raising an exception.
        if (!IsValid)
            return;

        // Espera el resultado de la operación asíncrona
        var gotVersion = await CloudRest.GetServerVersion();
    
        // Usa el valor resultante para la operación síncrona dentro de WriteAsync
        var version = gotVersion;

        // Realiza la actualización dentro del bloque Realm.WriteAsync
        await Realm.WriteAsync(() =>
        {
            // The object can be deleted while the version is being fetched, so it is checked again
            // inside the transaction and the write is skipped if it is gone.
            if (!IsValid)
                return;
                
            Version = version;
        });
    }
    
    /// <summary>
    /// Asynchronously sets the usage state of the object.
    /// </summary>
    public async Task SetUsingAsync(bool use)
    {
        if (!IsValid)
            throw new InvalidOperationException("The data is invalid.");
        
        await Realm.WriteAsync(() =>
        {
            if (!IsValid)
                return;
                
            IsUsing = use;
        });
    }
}
