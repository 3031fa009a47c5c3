using ControlPc.Agent.Config;
using ControlPc.Agent.Modules;
using Microsoft.Extensions.Hosting;

namespace ControlPc.Agent.Core;

/// <summary>
/// Servicio en segundo plano del agente: al arrancar aplica la política USB; después, cada 30 segundos,
/// evalúa los avisos de relax y, una vez por hora, busca una versión nueva en el servidor.
/// </summary>
public sealed class AgentWorker : BackgroundService
{
    private static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan IntervaloActualizacion = TimeSpan.FromHours(1);

    private readonly AgentConfig _cfg;
    private readonly bool _dryRun;

    public AgentWorker(AgentConfig cfg, AgentWorkerOptions opciones)
    {
        _cfg = cfg;
        _dryRun = opciones.DryRun;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Log.Info($"ControlPcAgent v{Actualizador.VersionActual} - máquina {Maquina.ObtenerId()}" +
                 (_dryRun ? " - SIMULACIÓN: no se aplica ningún cambio." : "."));

        Paso("USB", () =>
        {
            var usb = new UsbStorageModule(_cfg.Usb, _dryRun);
            if (_cfg.Usb.Bloquear) usb.Aplicar();
            else usb.Revertir();
        });

        var recreativo = new RecreativoModule(_cfg.Recreativo, _dryRun);
        var proximaComprobacion = DateTime.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            Paso("avisos de relax", () => recreativo.EvaluarYMostrar(DateTime.Now));

            if (!string.IsNullOrWhiteSpace(_cfg.ServidorUrl) && DateTime.Now >= proximaComprobacion)
            {
                proximaComprobacion = DateTime.Now + IntervaloActualizacion;
                Paso("actualización", () => Actualizador.Comprobar(_cfg.ServidorUrl, _dryRun));
            }

            try { await Task.Delay(Intervalo, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Un paso que falla (p. ej. el registro lo rechaza) se registra y el agente sigue.</summary>
    private static void Paso(string nombre, Action accion)
    {
        try { accion(); }
        catch (Exception ex) { Log.Error($"Error en {nombre}: {ex.GetType().Name}: {ex.Message}"); }
    }
}
