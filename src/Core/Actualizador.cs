using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace ControlPc.Agent.Core;

/// <summary>
/// Auto-actualización del agente SIN interrumpir la gestión.
/// El ejecutable está bloqueado mientras corre, así que se descarga la versión nueva a un archivo
/// aparte y un PROCESO EXTERNO (script .cmd) se encarga de parar el servicio, reemplazar el .exe y
/// volver a arrancarlo. Tras unos segundos ya corre la versión nueva, volviendo a la normalidad.
/// </summary>
public static class Actualizador
{
    /// <summary>
    /// Must match the installed service name. The update script stops and starts it by this name
    /// and finds its process by the image name ControlPcAgent.exe.
    /// </summary>
    private const string NombreServicio = "ControlPcAgent";
    /// <summary>
    /// Fixed task name. /create with /f replaces a leftover task, and the script deletes the task
    /// when it finishes.
    /// </summary>
    private const string NombreTarea = "ControlPcUpdate";

    /// <summary>
    /// Compares each version component as a number, so 1.2.10 is newer than 1.2.9. An unparsable or
    /// empty value on either side gives false, so nothing is installed.
    /// </summary>
    public static bool HayNuevaVersion(string actual, string disponible) =>
        Version.TryParse(actual, out var va) && Version.TryParse(disponible, out var vd) && vd > va;

    /// <summary>Versión de este agente, en el formato de tres partes de &lt;Version&gt; del proyecto.</summary>
    public static string VersionActual => typeof(Actualizador).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Pregunta al servidor por la versión publicada ({urlBase}/agent/version, JSON {"version":"x.y.z"})
    /// y, si es más nueva que la propia, la instala (en simulación solo lo registra).
    /// </summary>
    public static void Comprobar(string urlBase, bool dryRun)
    {
        string disponible;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            string json = http.GetStringAsync(urlBase.TrimEnd('/') + "/agent/version").GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(json);
            // A missing "version" property throws and ends in the catch. A JSON null becomes an
            // empty string, which never counts as newer.
            disponible = doc.RootElement.GetProperty("version").GetString() ?? "";
        }
        catch (Exception ex)
        {
            Log.Error("No se pudo consultar la versión del servidor (se reintenta en una hora): " + ex.Message);
            return;
        }

        // Also returns for equal or older versions, so a downgrade is never installed.
        if (!HayNuevaVersion(VersionActual, disponible)) return;
        if (dryRun)
        {
            Log.Info($"[SIMULACIÓN] Instalaría el agente v{disponible} (actual v{VersionActual}).");
            return;
        }
        Actualizar(urlBase, disponible);
    }

    /// <summary>Descarga la versión nueva y lanza el actualizador externo. Devuelve true si se lanzó.</summary>
    public static bool Actualizar(string urlBase, string versionNueva)
    {
        try
        {
            string exeActual = Process.GetCurrentProcess().MainModule?.FileName ?? "";
            if (string.IsNullOrEmpty(exeActual)) { Log.Error("No se pudo determinar la ruta del ejecutable actual."); return false; }

            // Junto al ejecutable, donde un usuario estándar no puede cambiar lo que después corre como SYSTEM.
            string dirUpdate = Path.Combine(AppContext.BaseDirectory, "update");
            Directory.CreateDirectory(dirUpdate);
            string nuevo = Path.Combine(dirUpdate, "ControlPcAgent.new.exe");
            string script = Path.Combine(dirUpdate, "update.cmd");

            string url = urlBase.TrimEnd('/') + "/agent/ControlPcAgent.exe?v=" + Uri.EscapeDataString(versionNueva);
            Log.Info($"Descargando agente v{versionNueva} desde {url}...");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                byte[] bytes = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                // Below 1,000,000 bytes the download is rejected before anything is written to
                // disk.
                if (bytes.Length < 1_000_000) { Log.Error($"Descarga sospechosamente pequeña ({bytes.Length} bytes). Se aborta."); return false; }
                File.WriteAllBytes(nuevo, bytes);
            }

            // Script que: para el servicio, espera a que suelte el exe, lo reemplaza y lo arranca.
            File.WriteAllText(script, GuionActualizacion(exeActual, nuevo));

            // Se ejecuta con `schtasks`, NO con cmd.exe directo: así el .cmd se ejecuta como tarea
            // (proceso independiente y con la consola bien asignada).
            if (!Schtasks($"/create /tn \"{NombreTarea}\" /tr \"cmd /c \\\"{script}\\\"\" " +
                          $"/sc once /st 00:00 /ru SYSTEM /rl HIGHEST /f") ||
                !Schtasks($"/run /tn \"{NombreTarea}\""))
            {
                // Reached when either call fails, and /run is tried only after /create succeeded.
                // The once-at-00:00 schedule only satisfies /create; the task is actually started
                // by /run.
                Log.Error("No se pudo lanzar el actualizador (schtasks).");
                return false;
            }
            // true means the task started, not that the replacement worked. The script stops the
            // service and checks every 2 s until no ControlPcAgent.exe process is listed. It then
            // copies the new file over this exe's path, starts the service, and removes the
            // download and the task.
            Log.Info("Actualizador (tarea programada) lanzado. El servicio se reiniciará con la versión nueva.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Error en la auto-actualización: " + ex.Message);
            return false;
        }
    }

    /// <summary>Guion del actualizador (cmd): espera, parada/reemplazo/arranque del servicio.
    /// Se ejecuta como tarea programada, así que puede parar y arrancar el servicio sin fallar.</summary>
    private static string GuionActualizacion(string exe, string nuevo) =>
        "@echo off\r\n" +
        "timeout /t 2 /nobreak >nul\r\n" +
        $"sc stop {NombreServicio} >nul 2>&1\r\n" +
        ":espera\r\n" +
        $"tasklist /fi \"imagename eq {NombreServicio}.exe\" 2>nul | find /i \"{NombreServicio}.exe\" >nul\r\n" +
        "if not errorlevel 1 ( timeout /t 2 /nobreak >nul & goto espera )\r\n" +
        $"copy /y \"{nuevo}\" \"{exe}\" >nul\r\n" +
        $"sc start {NombreServicio} >nul 2>&1\r\n" +
        $"del /q \"{nuevo}\" >nul 2>&1\r\n" +
        $"schtasks /delete /tn \"{NombreTarea}\" /f >nul 2>&1\r\n";

    /// <summary>True si schtasks terminó bien (código 0) dentro del plazo.</summary>
    private static bool Schtasks(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("schtasks.exe", args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            // Not exiting within 15 s counts as failure. ExitCode is read only once the process
            // has exited.
            return p != null && p.WaitForExit(15000) && p.ExitCode == 0;
        }
        catch (Exception ex) { Log.Error("Error en schtasks: " + ex.Message); return false; }
    }
}
