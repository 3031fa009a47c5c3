namespace ControlPc.Agent.Modules;

/// <summary>Último día en que se marcó cada hora de aviso (la clave es el texto Hora).</summary>
public sealed class EstadoRelax
{
    private readonly Dictionary<string, DateOnly> _ultimoDia = new();

    public bool YaMostradoHoy(string hora, DateOnly hoy) =>
        _ultimoDia.TryGetValue(hora, out var dia) && dia == hoy;

    public void Marcar(string hora, DateOnly hoy) => _ultimoDia[hora] = hoy;
}
