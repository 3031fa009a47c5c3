using System.Diagnostics;
using System.Text;

namespace ControlPc.Agent.Tests;

/// <summary>El agente compilado, arrancado como lo haría un usuario: con la configuración añadida al ejecutable.</summary>
public class AgenteTests
{
    [Fact]
    public void ArrancaEnSimulacionYAplicaLaConfiguracionEmbebida()
    {
        // Nombres en minúscula: la lectura del JSON no distingue mayúsculas.
        const string config = """
            {"usb": {"bloquear": true, "denegarTodoRemovible": true},
             "recreativo": {"activo": true, "horarios": [{"hora": "00:00", "mensaje": "Estira la espalda"}]}}
            """;
        var (dir, salida) = Arrancar(config,
            @"USBSTOR\Start = 4)", @"RemovableStorageDevices\Deny_All = 1)",
            "[SIMULACIÓN] Mostraría aviso de relax: \"Es hora de relajarse\" - \"Estira la espalda\"");

        string id = File.ReadAllText(Path.Combine(dir, "machine-id.txt")).Trim();
        Assert.Contains($"máquina {id}", salida);
    }

    [Fact]
    public void SinConfiguracionAvisaYBloqueaElUsbPorDefecto()
    {
        var (_, salida) = Arrancar(null, "configuración por defecto", @"USBSTOR\Start = 4)");
        Assert.Contains("[WARN ]", salida);
    }

    /// <summary>
    /// Copia el agente a una carpeta temporal, le añade el marcador y la configuración, lo arranca con
    /// --dry-run y lee su salida hasta ver todos los textos esperados (o 60 s).
    /// </summary>
    private static (string Dir, string Salida) Arrancar(string? config, params string[] esperados)
    {
        string dir = Directory.CreateTempSubdirectory("cpc-agente-").FullName;
        foreach (string f in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        string exe = Directory.GetFiles(dir, "ControlPcAgent*").Single(f => Path.GetExtension(f) is "" or ".exe");
        if (config != null) File.AppendAllText(exe, "===CPC-CONFIG-V1===" + config);

        var salida = new StringBuilder();
        using var proceso = new Process
        {
            StartInfo = new ProcessStartInfo(exe, "--dry-run")
            {
                RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = dir,
            },
        };
        proceso.OutputDataReceived += (_, e) => { lock (salida) salida.AppendLine(e.Data); };
        proceso.Start();
        proceso.BeginOutputReadLine();
        var limite = DateTime.UtcNow.AddSeconds(60);
        string Texto() { lock (salida) return salida.ToString(); }
        while (!esperados.All(Texto().Contains) && DateTime.UtcNow < limite) Thread.Sleep(100);
        proceso.Kill(entireProcessTree: true);
        proceso.WaitForExit();

        string todo = Texto();
        foreach (string e in esperados) Assert.Contains(e, todo);
        return (dir, todo);
    }
}
