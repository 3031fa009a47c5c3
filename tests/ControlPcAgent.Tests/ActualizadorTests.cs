/*
 * Tests the updater's version comparison, its download size check and script writing, and whether
 * Comprobar downloads only a newer version. A local HTTP server serves bytes by path and records
 * every requested path. The class joins the Consola collection because it captures Console.Out.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ControlPc.Agent.Core;

namespace ControlPc.Agent.Tests;

[Collection("Consola")]
public class ActualizadorTests
{
    private const string RutaExe = "/agent/ControlPcAgent.exe";

    [Fact]
    public void HayNuevaVersionSoloSiLaDisponibleEsMayor()
    {
        // An available version that does not parse, like nueva, counts as no update.
        Assert.True(Actualizador.HayNuevaVersion("1.0.0", "1.2.0"));
        Assert.False(Actualizador.HayNuevaVersion("1.2.0", "1.2.0"));
        Assert.False(Actualizador.HayNuevaVersion("1.2.0", "1.0.0"));
        Assert.False(Actualizador.HayNuevaVersion("1.0.0", "nueva"));
    }

    [Fact]
    public void ActualizarRechazaUnaDescargaPequenaYGuardaUnaGrandeConSuGuion()
    {
        using var servidor = new ServidorPrueba();
        // 999,999 bytes fail the size check and 1,000,000 below pass it, so the limit lies between
        // the two.
        servidor.Archivos[RutaExe] = new byte[999_999];
        Assert.Contains("sospechosamente pequeña", Consola.Capturar(() => Assert.False(Actualizador.Actualizar(servidor.Url, "2.0.0"))));

        var grande = new byte[1_000_000];
        // Random content makes the byte-for-byte comparison with the saved file meaningful.
        Random.Shared.NextBytes(grande);
        servidor.Archivos[RutaExe] = grande;
        // Aquí no hay schtasks: la descarga y el guion quedan, pero la actualización no se da por lanzada.
        Assert.Contains("No se pudo lanzar el actualizador", Consola.Capturar(() => Assert.False(Actualizador.Actualizar(servidor.Url, "2.0.0"))));

        // Actualizar leaves the new executable and update.cmd in an update folder under the base
        // directory; the script stops the service and copies the download over the current
        // process's executable path.
        string dir = Path.Combine(AppContext.BaseDirectory, "update");
        string nuevo = Path.Combine(dir, "ControlPcAgent.new.exe");
        Assert.Equal(grande, File.ReadAllBytes(nuevo));
        string guion = File.ReadAllText(Path.Combine(dir, "update.cmd"));
        Assert.Contains("sc stop ControlPcAgent", guion);
        Assert.Contains($"copy /y \"{nuevo}\" \"{Process.GetCurrentProcess().MainModule!.FileName}\"", guion);
    }

    [Theory]
    [InlineData("99.0.0", true)]
    [InlineData("1.0.0", false)]   // la <Version> del proyecto
    public void ComprobarDescargaSoloUnaVersionMasNueva(string publicada, bool descarga)
    {
        using var servidor = new ServidorPrueba();
        servidor.Archivos["/agent/version"] = Encoding.UTF8.GetBytes($"{{\"version\":\"{publicada}\"}}");
        servidor.Archivos[RutaExe] = new byte[1_000_000];

        // Comprobar first fetches /agent/version and only requests the executable when the
        // published version is greater.
        Actualizador.Comprobar(servidor.Url, dryRun: false);

        Assert.Contains("/agent/version", servidor.Pedidos);
        Assert.Equal(descarga, servidor.Pedidos.Contains(RutaExe));
    }

    /// <summary>Servidor HTTP en 127.0.0.1, en un puerto libre, que sirve <see cref="Archivos"/> por ruta.</summary>
    private sealed class ServidorPrueba : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }
        public Dictionary<string, byte[]> Archivos { get; } = new();
        public List<string> Pedidos { get; } = new();

        public ServidorPrueba()
        {
            // Binding port 0 lets the OS pick a free port, which is released again and then used
            // in the HttpListener prefix.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            Url = $"http://127.0.0.1:{puerto}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Requests are served on a background task so the constructor returns at once.
            _ = Task.Run(Atender);
        }

        private async Task Atender()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // Dispose closes the listener, which makes GetContextAsync throw and ends the
                // loop.
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                string ruta = ctx.Request.Url!.AbsolutePath;
                // Locked because this loop runs on a pool thread while the test reads Pedidos.
                lock (Pedidos) Pedidos.Add(ruta);
                if (Archivos.TryGetValue(ruta, out var datos))
                    await ctx.Response.OutputStream.WriteAsync(datos);
                else
                    ctx.Response.StatusCode = 404;
                // Closing the response completes the request with the written bytes or the 404.
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
