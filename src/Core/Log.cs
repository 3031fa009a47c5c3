using System;
using System.IO;

namespace ControlPc.Agent.Core;

/// <summary>
/// Logging minimalista del Agente. Escribe a la consola (visible si el agente
/// corre en primer plano) y a un archivo diario en logs/ junto al ejecutable,
/// para que el agente corra en segundo plano y se pueda auditar.
/// </summary>
public static class Log
{
    private static readonly object _lock = new();
    private static string _carpetaLogs = Path.Combine(AppContext.BaseDirectory, "logs");

    /// <summary>
    /// Level names are padded to five characters so the message column lines up across INFO, WARN
    /// and ERROR.
    /// </summary>
    public static void Info(string msg) => Escribir("INFO ", msg);
    public static void Warn(string msg) => Escribir("WARN ", msg);
    public static void Error(string msg) => Escribir("ERROR", msg);

    private static void Escribir(string nivel, string msg)
    {
        string linea = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{nivel}] {msg}";
        // One lock covers console and file so lines from concurrent threads are written whole and
        // in the same order in both places.
        lock (_lock)
        {
            Console.WriteLine(linea);
            try
            {
                // Called on every write, so a deleted logs folder is recreated; it does nothing if
                // the folder exists.
                Directory.CreateDirectory(_carpetaLogs);
                string archivo = Path.Combine(_carpetaLogs, $"agent-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(archivo, linea + Environment.NewLine);
            }
            catch
            {
                // La consola ya recibió el mensaje; el archivo es best-effort.
            }
        }
    }
}
