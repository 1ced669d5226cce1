using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriNia.Host.Update;

internal enum UpdateCheckResult { Found, UpToDate, Failed }

/// <summary>
/// Una versión publicada. IsInstalled dice si esta copia corre desde un lugar
/// instalado (Program Files): entonces se actualiza; si no, se instala.
/// </summary>
internal sealed record UpdateInfo(string Version, Uri Installer, string Sha256, bool IsInstalled);

/// <summary>Busca en el manifiesto del servicio una versión más nueva e instala su instalador, verificado.</summary>
internal sealed class UpdateChecker(HttpClient http, Uri manifest)
{
    private static readonly string ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    public static string CurrentVersion { get; } = typeof(UpdateChecker).Assembly.GetName().Version!.ToString(3);

    private static bool IsInstalled
        => ProgramFiles.Length > 0 && AppContext.BaseDirectory.StartsWith(ProgramFiles, StringComparison.OrdinalIgnoreCase);

    public async Task<(UpdateCheckResult Result, UpdateInfo? Update)> CheckAsync()
    {
        try
        {
            var found = JsonSerializer.Deserialize<UpdateManifest>(await http.GetStringAsync(manifest))!;
            if (Version.Parse(found.Version) <= Version.Parse(CurrentVersion))
            {
                return (UpdateCheckResult.UpToDate, null);
            }

            // La dirección del instalador puede ser relativa a la del manifiesto.
            var update = new UpdateInfo(found.Version, new Uri(manifest, found.Installer), found.Sha256, IsInstalled);
            return (UpdateCheckResult.Found, update);
        }
        catch (Exception)
        {
            // Sin red, un error del servidor o un manifiesto que no se entiende.
            return (UpdateCheckResult.Failed, null);
        }
    }

    /// <summary>Descarga el instalador y lo arranca solo si su SHA-256 es el del manifiesto.</summary>
    public async Task InstallAsync(UpdateInfo update)
    {
        var installer = await http.GetByteArrayAsync(update.Installer);
        if (!Convert.ToHexString(SHA256.HashData(installer)).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("El instalador descargado no coincide con el SHA-256 del manifiesto.");
        }

        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(update.Installer.LocalPath));
        await File.WriteAllBytesAsync(path, installer);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}

/// <summary>El manifiesto update.json del servicio.</summary>
internal sealed record UpdateManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("installer")] string Installer,
    [property: JsonPropertyName("sha256")] string Sha256);
