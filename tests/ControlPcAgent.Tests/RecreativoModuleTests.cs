/*
 * Checks the relax-notice schedule of RecreativoModule by capturing what EvaluarYMostrar writes to
 * the console and counting the simulation line. Covers when a notice is due and how often, how
 * configured schedules are filtered, the legacy single Hora and Mensaje, and the retry limit when
 * no Windows session can show the notice.
 */
using System.Text.RegularExpressions;
using ControlPc.Agent.Config;
using ControlPc.Agent.Modules;

namespace ControlPc.Agent.Tests;

[Collection("Consola")]
public class RecreativoModuleTests
{
    private const string Simulado = "[SIMULACIÓN] Mostraría aviso de relax";
    /// <summary>
    /// Fixed midnight base; each case adds hours and minutes to set the clock passed as ahora.
    /// </summary>
    private static readonly DateTime Dia = new(2026, 3, 2);

    private static string Evaluar(RecreativoModule modulo, DateTime ahora) =>
        Consola.Capturar(() => modulo.EvaluarYMostrar(ahora));

    /// <summary>
    /// Regex.Escape is needed because the text contains brackets.
    /// </summary>
    private static int Avisos(string salida) => Regex.Matches(salida, Regex.Escape(Simulado)).Count;

    [Fact]
    public void UnAvisoSaleASuHoraUnaVezPorDia()
    {
        var cfg = new RecreativoConfig { Activo = true, Horarios = { new RecordatorioRelax { Hora = "10:30", Mensaje = "Estira" } } };
        var modulo = new RecreativoModule(cfg, dryRun: true);

        // At 10:29 the notice is not due yet, at 10:30 it shows, and at 18:00 it is not shown
        // again that day.
        Assert.Equal(0, Avisos(Evaluar(modulo, Dia.AddHours(10).AddMinutes(29))));
        Assert.Equal(1, Avisos(Evaluar(modulo, Dia.AddHours(10).AddMinutes(30))));
        Assert.Equal(0, Avisos(Evaluar(modulo, Dia.AddHours(18))));
        // Al día siguiente, pasada ya la hora, vuelve a salir.
        Assert.Equal(1, Avisos(Evaluar(modulo, Dia.AddDays(1).AddHours(11))));
    }

    [Fact]
    public void HorariosValidosSalenYLosMalFormadosOVaciosSeSaltan()
    {
        var cfg = new RecreativoConfig
        {
            Activo = true,
            Horarios =
            {
                new RecordatorioRelax { Hora = "09:00", Titulo = "Pausa", Mensaje = "Camina", BloqueoSegundos = 900 },
                new RecordatorioRelax { Hora = "09:15", Mensaje = "Bebe agua" },
                new RecordatorioRelax { Hora = "25:00", Mensaje = "Hora imposible" },
                new RecordatorioRelax { Hora = "09:20", Mensaje = "" },
            },
        };

        // At noon every valid hour has passed; 25:00 does not parse and the empty message is
        // skipped, leaving two notices.
        string salida = Evaluar(new RecreativoModule(cfg, dryRun: true), Dia.AddHours(12));

        Assert.Equal(2, Avisos(salida));
        // The configured 900 seconds is expected to appear as 600s.
        Assert.Contains($"{Simulado}: \"Pausa\" - \"Camina\" (bloqueo 600s)", salida);
        // Without Titulo the default title is used, and without BloqueoSegundos the lock is 0s.
        Assert.Contains($"{Simulado}: \"Es hora de relajarse\" - \"Bebe agua\" (bloqueo 0s)", salida);
    }

    [Fact]
    public void SinHorariosUsaElAvisoLegacyConElTituloPorDefecto()
    {
        // With Horarios empty, the top-level Hora and Mensaje act as the single notice.
        var cfg = new RecreativoConfig { Activo = true, Hora = "08:00", Mensaje = "Descansa la vista" };

        string salida = Evaluar(new RecreativoModule(cfg, dryRun: true), Dia.AddHours(8));

        Assert.Contains($"{Simulado}: \"Es hora de relajarse\" - \"Descansa la vista\" (bloqueo 0s)", salida);
    }

    [Fact]
    public void SinSesionDeWindowsReintentaTresVecesYLuegoNoMas()
    {
        var cfg = new RecreativoConfig { Activo = true, Hora = "08:00", Mensaje = "Descansa la ‘vista’" };
        // dryRun false makes the module really try to launch the popup, which fails here for lack
        // of a session.
        var modulo = new RecreativoModule(cfg, dryRun: false);
        string guion = Path.Combine(AppContext.BaseDirectory, "relax-popup.ps1");
        // Deleting the script first shows that the module writes it again.
        File.Delete(guion);

        // Attempts at 09:01, 09:02 and 09:03 are numbered 1/3 to 3/3; at 10:00 nothing about the
        // notice is logged.
        for (int n = 1; n <= 3; n++)
            Assert.Contains($"de las 08:00 (intento {n}/3)", Evaluar(modulo, Dia.AddHours(9).AddMinutes(n)));
        Assert.DoesNotContain("aviso de relax", Evaluar(modulo, Dia.AddHours(10)));
        // El guion queda junto al agente, con las comillas tipográficas dobladas dentro de la cadena de PowerShell.
        Assert.Contains("$msg.Text = 'Descansa la ‘‘vista’’'", File.ReadAllText(guion));
    }
}
