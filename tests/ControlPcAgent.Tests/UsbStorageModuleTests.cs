/*
 * Checks in simulation mode that Aplicar sets USBSTOR Start to 4 and, with DenegarTodoRemovible
 * false, removes rather than sets the removable-storage deny entry, while Revertir sets Start to 3
 * and removes the removable-media permission; only console text is checked, so the class joins the
 * Consola collection.
 */
using ControlPc.Agent.Config;
using ControlPc.Agent.Modules;

namespace ControlPc.Agent.Tests;

[Collection("Consola")]
public class UsbStorageModuleTests
{
    [Fact]
    public void EnSimulacionAplicarBloqueaSoloUsbYRevertirLoPermite()
    {
        var modulo = new UsbStorageModule(new UsbConfig { Bloquear = true, DenegarTodoRemovible = false }, dryRun: true);

        string aplicar = Consola.Capturar(modulo.Aplicar);
        Assert.Contains(@"[SIMULACIÓN] Aplicaría: Bloquear almacenamiento USB", aplicar);
        Assert.Contains(@"USBSTOR\Start = 4)", aplicar);
        Assert.Contains(@"[SIMULACIÓN] Quitaría: Solo almacenamiento USB", aplicar);
        Assert.DoesNotContain("Deny_All = 1", aplicar);

        string revertir = Consola.Capturar(modulo.Revertir);
        Assert.Contains(@"USBSTOR\Start = 3)", revertir);
        Assert.Contains(@"[SIMULACIÓN] Quitaría: Permitir medios removibles", revertir);
    }
}
