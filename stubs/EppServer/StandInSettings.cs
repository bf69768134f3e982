// Part of the stand-in for the .QA registry's EPP server (see README.md): its settings.
using System.Reflection;
using System.Text.Json;

namespace QAEppRegistrar.Stubs;

/// <summary>
/// A registrar account of the stand-in: its login, its name and its starting balance
/// </summary>
public record RegistrarAccount(string ClientId, string Password, string Name, decimal Balance);

/// <summary>
/// The stand-in's settings, read from appsettings.json in its project folder
/// </summary>
public record StandInSettings(int Port, string CertificateFolder, decimal PricePerYear, List<RegistrarAccount> Registrars)
{
    /// <summary>
    /// The stand-in's project folder, where its settings and certificates are kept
    /// </summary>
    public static readonly string ProjectFolder = typeof(StandInSettings).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ProjectFolder").Value;

    /// <summary>
    /// Reads the settings from the project folder's appsettings.json
    /// </summary>
    public static StandInSettings Load() =>
        JsonSerializer.Deserialize<StandInSettings>(File.ReadAllText(Path.Combine(ProjectFolder, "appsettings.json")));
}
