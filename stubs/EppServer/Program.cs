// The stand-in for the .QA registry's EPP server (see README.md): starts the server of this folder's
// settings on 127.0.0.1, making its certificates on the first start, and serves until stopped.
using QAEppRegistrar.Stubs;

var settings = StandInSettings.Load();
var certificates = StandInCertificates.Ensure(Path.Combine(StandInSettings.ProjectFolder, settings.CertificateFolder));
using var server = new EppServer(settings, certificates);
server.Start();
Console.WriteLine($"EPP stand-in listening on 127.0.0.1:{server.Port}; client certificate: {certificates.ClientCertificatePath}");
await Task.Delay(Timeout.Infinite);
