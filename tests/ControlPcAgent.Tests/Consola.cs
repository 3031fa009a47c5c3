namespace ControlPc.Agent.Tests;

/// <summary>Las pruebas que leen la consola (Log) van en esta colección, sin correr en paralelo.</summary>
[CollectionDefinition("Consola", DisableParallelization = true)]
public sealed class ConsolaCollection { }

internal static class Consola
{
    /// <summary>Lo que <paramref name="accion"/> escribe en la consola.</summary>
    public static string Capturar(Action accion)
    {
        var anterior = Console.Out;
        var salida = new StringWriter();
        Console.SetOut(salida);
        try { accion(); }
        finally { Console.SetOut(anterior); }
        return salida.ToString();
    }
}
