using ControlPc.Agent.Config;
using ControlPc.Agent.Core;

namespace ControlPc.Agent.Modules
{
    /// <summary>
    /// Módulo "Aviso de sesión recreativa" / "Es hora de relajarse".
    /// Opcional (Activo=false).
    ///
    /// Muestra una notificación de escritorio cuando llegan determinadas horas del día. Compatible con
    /// varios recordatorios por jornada (Recreativo.Horarios); si esa lista está vacía, usa las propiedades
    /// legacy Hora/Mensaje (un único recordatorio). Cada hora se avisa como mucho una sola vez por jornada.
    /// Además puede BLOQUEAR el PC durante unos segundos (BloqueoSegundos de cada recordatorio).
    /// </summary>
    public sealed class RecreativoModule
    {
        private readonly RecreativoConfig _cfg;
        private readonly bool _dryRun;
        private readonly EstadoRelax _estado = new();
        /// <summary>
        /// Entries are removed on success or on the third failure.
        /// </summary>
        private readonly Dictionary<string, int> _fallos = new();   // intentos fallidos de mostrar, por hora

        public RecreativoModule(RecreativoConfig cfg, bool dryRun)
        {
            _cfg = cfg;
            _dryRun = dryRun;
        }

        public void EvaluarYMostrar(DateTime ahora)
        {
            if (!_cfg.Activo) return;

            var hoy = DateOnly.FromDateTime(ahora);

            // Lista de recordatorios a evaluar: los de Horarios, o el único recordatorio legacy si no hay tandas.
            var tandas = (_cfg.Horarios is { Count: > 0 }
                    ? _cfg.Horarios.Select(h => (Hora: h.Hora, Titulo: string.IsNullOrWhiteSpace(h.Titulo) ? _cfg.Titulo : h.Titulo, Mensaje: h.Mensaje, Bloqueo: h.BloqueoSegundos))
                    : new[] { (Hora: _cfg.Hora, Titulo: _cfg.Titulo, Mensaje: _cfg.Mensaje, Bloqueo: 0) })
                .ToList();

            foreach (var tanda in tandas)
            {
                if (string.IsNullOrWhiteSpace(tanda.Mensaje)) continue;

                TimeSpan hora;
                try { hora = TiempoUtil.ParseHora(tanda.Hora); }
                catch { continue; }   // hora mal formada en este recordatorio: ignorar

                // Every reminder whose hour has already passed is due, so one run can show several
                // reminders that were missed earlier.
                if (ahora.TimeOfDay < hora) continue;            // aún no es la hora de este recordatorio
                // The raw Hora text is the key, so two entries with the same text share one daily
                // mark and one failure counter.
                if (_estado.YaMostradoHoy(tanda.Hora, hoy)) continue;   // ya se mostró hoy

                // The lock is clamped to 0–600 seconds, so a configured 900 becomes 600 and a
                // negative value becomes 0.
                if (Mostrar(tanda.Titulo, tanda.Mensaje, Math.Clamp(tanda.Bloqueo, 0, 600)))
                {
                    // A reminder is marked as shown only after Mostrar reports success, which lets
                    // a failed attempt come back on the next call.
                    _estado.Marcar(tanda.Hora, hoy);
                    _fallos.Remove(tanda.Hora);
                }
                else
                {
                    // No se pudo mostrar en este momento; reintentamos en el próximo ciclo del bucle.
                    int n = _fallos.GetValueOrDefault(tanda.Hora) + 1;
                    _fallos[tanda.Hora] = n;
                    Log.Error($"No se pudo mostrar el aviso de relax de las {tanda.Hora} (intento {n}/3); reintento en el próximo ciclo.");
                    // The third failure marks the hour as shown so it is not retried again that
                    // day; the counter is reset so the next day starts at zero.
                    if (n >= 3)                                 // tras tres intentos fallidos dejamos de reintentar
                    {
                        _estado.Marcar(tanda.Hora, hoy);
                        _fallos.Remove(tanda.Hora);
                    }
                }
            }
        }

        private bool Mostrar(string titulo, string mensaje, int bloqueoSegundos)
        {
            if (_dryRun)
            {
                Log.Info($"[SIMULACIÓN] Mostraría aviso de relax: \"{titulo}\" - \"{mensaje}\" (bloqueo {bloqueoSegundos}s)");
                // Simulation counts as success, so the hour is marked and never retried.
                return true;
            }
            Log.Info($"Mostrando aviso de relax: \"{titulo}\" (bloqueo {bloqueoSegundos}s).");
            return RelaxPopup.Mostrar(titulo, mensaje, bloqueoSegundos);
        }
    }
}
