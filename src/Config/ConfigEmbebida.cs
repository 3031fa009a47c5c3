using System;
using System.IO;
using System.Text;

namespace ControlPc.Agent.Config;

/// <summary>
/// Lee la configuración grabada al final de este mismo ejecutable, a continuación
/// del marcador <see cref="Marcador"/>.
/// </summary>
public static class ConfigEmbebida
{
    public static readonly byte[] Marcador = Encoding.ASCII.GetBytes("===CPC-CONFIG-V1===");

    /// <summary>JSON embebido, o null si el ejecutable no lo lleva.</summary>
    public static string? Leer()
    {
        try
        {
            // ProcessPath can be null, so that case counts as having no config.
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return null;
            var bytes = File.ReadAllBytes(exe);
            // The search runs from the end, so the last marker is used and the data must follow
            // it.
            var idx = UltimoIndice(bytes, Marcador);
            if (idx < 0) return null;
            var inicio = idx + Marcador.Length;
            // A marker at the very end of the file means no data was appended.
            if (inicio >= bytes.Length) return null;
            var texto = Encoding.UTF8.GetString(bytes, inicio, bytes.Length - inicio).Trim();
            return string.IsNullOrWhiteSpace(texto) ? null : texto;
        }
        catch
        {
            // Any read or decode failure is reported the same way as a missing config.
            return null;
        }
    }

    private static int UltimoIndice(byte[] hay, byte[] needle)
    {
        // If the file is shorter than the marker, this starts below zero and returns -1.
        for (var i = hay.Length - needle.Length; i >= 0; i--)
        {
            var ok = true;
            for (var j = 0; j < needle.Length; j++)
            {
                if (hay[i + j] != needle[j]) { ok = false; break; }
            }
            if (ok) return i;
        }
        return -1;
    }
}
