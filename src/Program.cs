/*
 * Builds the agent's configuration from JSON embedded in the executable, or from defaults when
 * there is none or it deserializes to null, then runs the generic host with AgentWorker as its
 * hosted service. Configuration and options are registered as singletons so the host can pass them
 * to the worker's constructor.
 */
using System.Text.Json;
using ControlPc.Agent.Config;
using ControlPc.Agent.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ControlPc.Agent;

public static class Program
{
    public static async Task Main(string[] args)
    {
        // Simulation is on when any argument equals --dry-run.
        var opciones = new AgentWorkerOptions(DryRun: args.Contains("--dry-run"));

        AgentConfig cfg;
        string? json = ConfigEmbebida.Leer();
        if (json is null)
        {
            Log.Warn("El ejecutable no lleva configuración embebida; se usa la configuración por defecto.");
            cfg = new AgentConfig();
        }
        else
        {
            // Case-insensitive matching lets lowercase keys such as usb or bloquear bind to the C#
            // properties.
            cfg = JsonSerializer.Deserialize<AgentConfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                  ?? new AgentConfig();
        }

        // Como servicio de Windows toma el nombre ControlPcAgent; fuera de un servicio no hace nada.
        await Host.CreateDefaultBuilder()
            .UseWindowsService(o => o.ServiceName = "ControlPcAgent")
            .ConfigureServices(servicios =>
            {
                servicios.AddSingleton(cfg);
                servicios.AddSingleton(opciones);
                servicios.AddHostedService<AgentWorker>();
            })
            .Build()
            .RunAsync();
    }
}
