// Part of the stand-in for the .QA registry's EPP server (see README.md): the TLS 1.2 listener on
// 127.0.0.1 with the framing of RFC 5734, which hands each command to the Registry.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace QAEppRegistrar.Stubs;

/// <summary>
/// The stand-in's EPP server: requires a client certificate issued by its CA, sends a greeting,
/// then answers each command of each connection through the one Registry
/// </summary>
public class EppServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly StandInCertificates certificates;
    private readonly Registry registry;

    /// <summary>
    /// Creates the server at the port of the settings (0 for any free port)
    /// </summary>
    public EppServer(StandInSettings settings, StandInCertificates certificates)
    {
        listener = new TcpListener(IPAddress.Loopback, settings.Port);
        this.certificates = certificates;
        registry = new Registry(settings);
    }

    /// <summary>
    /// The port the server listens at, once started
    /// </summary>
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Starts listening and serving connections in the background
    /// </summary>
    public void Start()
    {
        listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var connection = client;
        using var stream = new SslStream(client.GetStream());
        try
        {
            await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificates.Server,
                ClientCertificateRequired = true,
                EnabledSslProtocols = SslProtocols.Tls12,
                RemoteCertificateValidationCallback = (_, certificate, _, _) => certificates.IssuedByAuthority(certificate)
            });

            var session = new EppSession();
            await WriteAsync(stream, registry.Greeting());
            while (!session.Ended)
            {
                var header = new byte[4];
                await stream.ReadExactlyAsync(header);
                var body = new byte[BinaryPrimitives.ReadInt32BigEndian(header) - 4];
                await stream.ReadExactlyAsync(body);

                string response;
                lock (registry)
                    response = registry.Handle(session, Encoding.UTF8.GetString(body));
                await WriteAsync(stream, response);
            }
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException)
        {
            Console.WriteLine($"Connection ended: {ex.Message}");
        }
    }

    private static async Task WriteAsync(Stream stream, string message)
    {
        var body = Encoding.UTF8.GetBytes(message);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, body.Length + 4);
        await stream.WriteAsync(header);
        await stream.WriteAsync(body);
        await stream.FlushAsync();
    }

    /// <summary>
    /// Stops listening
    /// </summary>
    public void Dispose() => listener.Stop();
}
