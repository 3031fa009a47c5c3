using System.Collections.Generic;

namespace ControlPc.Agent.Config;

/// <summary>Configuración del agente: la que lleva embebida su ejecutable (ConfigEmbebida).</summary>
public sealed class AgentConfig
{
    /// <summary>URL base del servidor de actualizaciones; vacía = no se buscan versiones nuevas.</summary>
    public string ServidorUrl { get; set; } = "";
    public UsbConfig Usb { get; set; } = new();
    public RecreativoConfig Recreativo { get; set; } = new();
}

public sealed class HorarioConfig
{
    /// <summary>
    /// Defaults give a working-day schedule of 06:00 to 17:00, Monday to Friday, when no settings
    /// override them.
    /// </summary>
    public bool Habilitado { get; set; } = true;
    /// <summary>Formato HH:mm (24h)</summary>
    public string Inicio { get; set; } = "06:00";
    public string Fin { get; set; } = "17:00";
    /// <summary>
    /// Días en que rige el horario. Nombres en castellano (Lunes…Domingo).
    /// </summary>
    public List<string> Dias { get; set; } = new() { "Lunes", "Martes", "Miercoles", "Jueves", "Viernes" };
}

public sealed class LockdownConfig
{
    /// <summary>
    /// Defaults to true, so the restrictions below follow the Horario schedule unless this is
    /// turned off.
    /// </summary>
    public bool AplicarSoloEnHorario { get; set; } = true;
    public bool BloquearPanelControl { get; set; } = true;
    public bool DeshabilitarAdministradorTareas { get; set; }
    public bool BloquearCmd { get; set; }
    public bool BloquearPowershell { get; set; }
    public bool BloquearRegedit { get; set; }
    public bool QuitarEjecutar { get; set; }
    /// <summary>true = política HKLM (toda la máquina); false = solo el usuario (HKCU).</summary>
    public bool AlcanceMaquina { get; set; }

    /// <summary>
    /// Both lists start empty, so no drive is hidden or blocked unless one is listed.
    /// </summary>
    public List<string> OcultarUnidades { get; set; } = new();
    public List<string> BloquearAccesoUnidades { get; set; } = new();
}

public sealed class UsbConfig
{
    public bool Bloquear { get; set; } = true;
    /// <summary>Deniega todo el almacenamiento USB removible.</summary>
    public bool DenegarTodoRemovible { get; set; }
}

public sealed class RecreativoConfig
{
    public bool Activo { get; set; }
    /// <summary>Legacy: un único recordatorio (HH:mm, 24h); solo se usa si Horarios está vacía.</summary>
    public string Hora { get; set; } = "";
    public string Mensaje { get; set; } = "";
    /// <summary>Título del recordatorio legacy y de los recordatorios sin título propio.</summary>
    public string Titulo { get; set; } = "Es hora de relajarse";
    public List<RecordatorioRelax> Horarios { get; set; } = new();
}

public sealed class RecordatorioRelax
{
    /// <summary>Formato HH:mm (24h)</summary>
    public string Hora { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Mensaje { get; set; } = "";
    /// <summary>Segundos que la ventana bloquea el PC (0 = sin bloqueo; como mucho 600).</summary>
    public int BloqueoSegundos { get; set; }
}

public sealed class FondoConfig
{
    /// <summary>Impone el fondo del escritorio.</summary>
    public bool Forzar { get; set; }
    /// <summary>Bloquea el cambio del fondo desde Configuración de Windows.</summary>
    public bool BloquearCambio { get; set; }
    public string RutaImagen { get; set; } = "";
    /// <summary>
    /// Kept as a separate string alongside RutaImagen; both default to empty.
    /// </summary>
    public string ImagenHash { get; set; } = "";
    public bool UsarImagenServidor { get; set; }
}

public sealed class Franja
{
    public string Inicio { get; set; } = "06:00";
    public string Fin { get; set; } = "12:00";
}

public sealed class FiltroWebConfig
{
    public bool Habilitado { get; set; }
    /// <summary>"listaNegra" o "listaBlanca"</summary>
    public string Modo { get; set; } = "listaNegra";
    public List<string> Dias { get; set; } = new() { "Lunes", "Martes", "Miercoles", "Jueves", "Viernes" };
    /// <summary>
    /// Starts empty; each Franja defaults to 06:00 to 12:00 when created without values.
    /// </summary>
    public List<Franja> Ventanas { get; set; } = new();
    public List<string> ListaNegra { get; set; } = new();
    public List<string> ListaBlanca { get; set; } = new();
    public string DnsUpstream { get; set; } = "1.1.1.1";
}
