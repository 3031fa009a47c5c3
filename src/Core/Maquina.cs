using System;
using System.IO;
using Microsoft.Win32;

namespace ControlPc.Agent.Core;

/// <summary>Identidad estable de la máquina.</summary>
public static class Maquina
{
    /// <summary>
    /// Devuelve un identificador estable de la máquina: en Windows el
    /// MachineGuid del registro; si no está disponible (o no es Windows),
    /// se genera y persiste uno en machine-id.txt junto al ejecutable.
    /// </summary>
    public static string ObtenerId()
    {
        // Intento 1: MachineGuid de Windows.
        try
        {
            // A missing key yields null, so the value lookup is skipped rather than throwing.
            using var clave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The pattern rejects non-string or blank values, so only a usable GUID returns early.
            if (clave?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                return guid;
        }
        catch
        {
            // Fuera de Windows o sin permisos: se usa el fallback de archivo.
        }

        // Fallback: GUID persistido en disco (estable entre reinicios).
        string archivo = Path.Combine(AppContext.BaseDirectory, "machine-id.txt");
        try
        {
            if (File.Exists(archivo))
            {
                // Trim drops a trailing newline from a hand-edited file. An empty file falls
                // through and is overwritten with a new GUID.
                string existente = File.ReadAllText(archivo).Trim();
                if (!string.IsNullOrWhiteSpace(existente)) return existente;
            }

            string nuevo = Guid.NewGuid().ToString();
            File.WriteAllText(archivo, nuevo);
            return nuevo;
        }
        catch
        {
            // Reached when the file can't be read or written. The name changes if the computer is
            // renamed, so this ID is less stable.
            return Environment.MachineName; // último recurso
        }
    }
}
