using System.Globalization;

namespace ControlPc.Agent.Core;

public static class TiempoUtil
{
    /// <summary>Convierte "HH:mm" (24h) en la hora del día; cualquier otro texto lanza excepción.</summary>
    public static TimeSpan ParseHora(string texto) =>
        TimeSpan.ParseExact(texto, @"hh\:mm", CultureInfo.InvariantCulture);
}
