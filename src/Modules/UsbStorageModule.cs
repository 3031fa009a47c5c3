using ControlPc.Agent.Config;
using ControlPc.Agent.Core;
using Microsoft.Win32;

namespace ControlPc.Agent.Modules;

/// <summary>
/// Control de dispositivos de almacenamiento USB (pendrives, discos externos).
///
/// MUY IMPORTANTE: esto SOLO afecta al driver USBSTOR (almacenamiento másico). Así, con el
/// usuario conectado, el TECLADO, el MOUSE, la WEBCAM y cualquier otro periférico USB que no
/// sea almacenamiento SIGUE funcionando con normalidad. Nunca se tocan los drivers HID ni de
/// cámara, por eso no se pierde ningún otro dispositivo USB.
///
/// Forma: dos claves HKLM (políticas persistentes):
///   1) HKLM\...\Services\USBSTOR  Start = 4 (disabled)            → impide cargar el driver.
///   2) Policies\...\RemovableStorageDevices  Deny_All = 1          → refuerza; cubre también
///      particiones/media que pasan por otro driver. Solo se aplica si DenegarTodoRemovible = true.
/// Revertir: Start vuelve a 3 (manual) y se borra Deny_All.
/// </summary>
public sealed class UsbStorageModule
{
    private const string RutaUsbStor = @"SYSTEM\CurrentControlSet\Services\USBSTOR";
    private const string RutaRemovible = @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices";
    private const int UsbStorBloqueado = 4; // disabled
    private const int UsbStorPermitido = 3; // manual (estado por defecto)

    private readonly UsbConfig _cfg;
    private readonly bool _dryRun;

    public UsbStorageModule(UsbConfig cfg, bool dryRun)
    {
        _cfg = cfg;
        _dryRun = dryRun;
    }

    /// <summary>
    /// Start is always set to 4. The Deny_All value follows the config on every call.
    /// </summary>
    public void Aplicar()
    {
        // Bloqueo del driver de almacenamiento USB (pendrive / discos externos / tarjetas vía lector).
        EscribirDword(RutaUsbStor, "Start", UsbStorBloqueado,
            "Bloquear almacenamiento USB (pendrives/discos) — respeta teclado/mouse/webcam");

        if (_cfg.DenegarTodoRemovible)
        {
            // Refuerzo: denegar medios removibles (incluye celular/cámara MTP, SD, CD/DVD).
            EscribirDword(RutaRemovible, "Deny_All", 1,
                "Denegar TODO medio removible (incl. celular/cámara MTP, SD, CD/DVD)");
        }
        else
        {
            // Removing it here undoes a Deny_All set while the option was on.
            BorrarValor(RutaRemovible, "Deny_All", "Solo almacenamiento USB (no se deniega todo removible)");
        }
    }

    public void Revertir()
    {
        // Writes 3, not whatever value was there before blocking.
        EscribirDword(RutaUsbStor, "Start", UsbStorPermitido, "Permitir almacenamiento USB");
        BorrarValor(RutaRemovible, "Deny_All", "Permitir medios removibles");
    }

    private void EscribirDword(string ruta, string nombre, int valor, string descripcion)
    {
        // In simulation the registry is never touched.
        if (_dryRun)
        {
            Log.Info($"[SIMULACIÓN] Aplicaría: {descripcion}  (HKLM\\{ruta}\\{nombre} = {valor})");
            return;
        }
        try
        {
            // CreateSubKey also creates the Policies path when it does not exist yet.
            using var key = Registry.LocalMachine.CreateSubKey(ruta);
            key.SetValue(nombre, valor, RegistryValueKind.DWord);
            Log.Info("USB -> " + descripcion);
        }
        catch (UnauthorizedAccessException)
        {
            // Only missing permission is caught; other registry errors reach the caller.
            Log.Error("Sin permisos para escribir HKLM\\" + ruta + ". Ejecute como administrador/SYSTEM.");
        }
    }

    private void BorrarValor(string ruta, string nombre, string descripcion)
    {
        if (_dryRun)
        {
            Log.Info($"[SIMULACIÓN] Quitaría: {descripcion}  (HKLM\\{ruta}\\{nombre})");
            return;
        }
        try
        {
            // A missing key gives null, and nothing is done.
            using var key = Registry.LocalMachine.OpenSubKey(ruta, writable: true);
            // Logs only when a value was actually removed.
            if (key?.GetValue(nombre) != null)
            {
                key.DeleteValue(nombre, throwOnMissingValue: false);
                Log.Info("USB -> " + descripcion);
            }
        }
        catch (UnauthorizedAccessException)
        {
            Log.Error("Sin permisos para modificar HKLM\\" + ruta + ".");
        }
    }
}
