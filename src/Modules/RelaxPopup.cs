using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ControlPc.Agent.Core;

namespace ControlPc.Agent.Modules;

public static class RelaxPopup
{
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSSendMessageW(nint hServer, int SessionId, string pTitle, int TitleLength,
        string pMessage, int MessageLength, int Style, int Timeout, out int pResponse, bool bWait);

    /// <summary>
    /// Muestra el aviso de relax. Con bloqueoSegundos > 0 muestra una ventana grande,
    /// atenuando TODAS las pantallas del usuario para forzar la pausa. Si no se puede
    /// (PowerShell bloqueado, etc.) cae al aviso simple de Windows.
    /// </summary>
    public static bool Mostrar(string titulo, string mensaje, int bloqueoSegundos)
    {
        try
        {
            if (LanzarVentanaGrande(titulo, mensaje, bloqueoSegundos))
                return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Ventana de relax falló, uso aviso simple: " + ex.Message);
        }

        // Reached only after the big window failed. The simple notice cannot hold the user, so a
        // requested block is logged as not enforced.
        if (bloqueoSegundos > 0)
            Log.Error("Relax: no se pudo mostrar la ventana de BLOQUEO (¿PowerShell bloqueado en este equipo?); se mostró solo un aviso simple, la pausa NO fue forzada.");

        return MostrarMensajeSimple(titulo, mensaje);
    }

    /// <summary>Genera un guion WinForms (una ventana por pantalla) y lo lanza en la sesión del usuario.</summary>
    private static bool LanzarVentanaGrande(string titulo, string mensaje, int bloqueoSegundos)
    {
        // El guion va en un .ps1 propio para evitar problemas de comillas/escape en argumentos, junto al
        // ejecutable, donde un usuario estándar no puede cambiarlo (también se ejecuta como SYSTEM).
        string script = Path.Combine(AppContext.BaseDirectory, "relax-popup.ps1");
        // With a BOM, Windows PowerShell reads the file as UTF-8. Without it, accented text would
        // be read in the ANSI code page.
        File.WriteAllText(script, GuionPowerShell(titulo, mensaje, bloqueoSegundos), new UTF8Encoding(true));
        string args = $"-ExecutionPolicy Bypass -WindowStyle Hidden -NoProfile -File \"{script}\"";

        // Preferencia: ejecutarlo como el USUARIO logueado (él sabe interactuar con su propio
        // escritorio/DWM). Si termina de inmediato, falló como usuario y lo reintentamos como
        // SYSTEM en la sesión.
        if (SesionUsuario.LanzarEnSesionActiva("powershell.exe", args, out var hu))
        {
            // Counted as on screen unless the process ended within 2.5 s with a non-zero code,
            // such as the script's exit 7.
            if (!SesionUsuario.TerminoRapido(hu, 2500, out uint codU) || codU == 0)
            {
                SesionUsuario.CerrarHandle(hu);
                Log.Info($"Ventana de relax en pantalla (bloqueo {bloqueoSegundos}s, sesión de usuario).");
                return true;
            }
            SesionUsuario.CerrarHandle(hu);
        }

        // Also reached when the launch as the user could not start at all.
        if (!SesionUsuario.LanzarComoSistemaEnSesion("powershell.exe", args, out var h))
            return false;

        // Same test as above. A quick failure here returns false, so the caller falls back to the
        // simple notice.
        if (SesionUsuario.TerminoRapido(h, 2500, out uint code) && code != 0)
        {
            SesionUsuario.CerrarHandle(h);
            Log.Warn($"La ventana de relax (SYSTEM) terminó de inmediato (código {code}); uso aviso simple.");
            return false;
        }
        SesionUsuario.CerrarHandle(h);
        Log.Info($"Ventana de relax en pantalla (bloqueo {bloqueoSegundos}s, SYSTEM).");
        return true;
    }

    /// <summary>
    /// Guion de PowerShell que crea una ventana en CADA monitor (sin borde, oscura, encima de todo).
    /// Con bloqueo, la pausa solo termina cuando acaba la cuenta atrás.
    /// </summary>
    private static string GuionPowerShell(string titulo, string mensaje, int bloqueoSegundos)
    {
        // PowerShell también cierra una cadena con las comillas simples tipográficas (U+2018 a U+201B).
        string Esc(string s) => Regex.Replace((s ?? "").Replace("\r", " ").Replace("\n", " "), "['\u2018-\u201B]", "$0$0");
        // The texts go inside single-quoted literals in the script, so quotes are doubled (it's
        // becomes it''s) and line breaks become spaces.
        string t = Esc(titulo), m = Esc(mensaje);
        // A negative value gives 0, which means a window with an Aceptar button and no lock.
        // Anything above 600 is cut to 600, shown as 10:00.
        int seg = Math.Clamp(bloqueoSegundos, 0, 600);

        // In blocking mode there is one borderless topmost form per screen, and only the main one
        // carries the text and the countdown. Closing is cancelled until the 1 s timer reaches
        // zero; for example, 125 s shows 2:05. The other forms are shown modeless and the main one
        // as a dialog, which keeps the script running. Any error exits with code 7.
        return $@"
$ErrorActionPreference = 'Stop'
try {{
Add-Type -AssemblyName System.Windows.Forms
Add-Type -AssemblyName System.Drawing
$script:seg = {seg}
$script:bloqueado = ($script:seg -gt 0)
$script:forms = @()
$main = $null
if ($script:bloqueado) {{
  foreach ($scr in [System.Windows.Forms.Screen]::AllScreens) {{
    $f = New-Object System.Windows.Forms.Form
    $f.FormBorderStyle = 'None'
    $f.StartPosition = 'Manual'
    $f.Bounds = $scr.Bounds
    $f.BackColor = [System.Drawing.Color]::FromArgb(28,28,30)
    $f.TopMost = $true
    $f.ShowInTaskbar = $false
    $script:forms += $f
    if ($scr.Primary) {{ $main = $f }}
  }}
  if ($null -eq $main) {{ $main = $script:forms[0] }}
}} else {{
  $b = [System.Windows.Forms.Screen]::PrimaryScreen.Bounds
  $f = New-Object System.Windows.Forms.Form
  $f.FormBorderStyle = 'None'
  $f.StartPosition = 'CenterScreen'
  $f.Width = [int]($b.Width * 0.6)
  $f.Height = [int]($b.Height * 0.6)
  $f.BackColor = [System.Drawing.Color]::FromArgb(28,28,30)
  $f.TopMost = $true
  $f.ShowInTaskbar = $false
  $script:forms += $f
  $main = $f
}}
$script:main = $main
$tit = New-Object System.Windows.Forms.Label
$tit.Text = '{t}'
$tit.Dock = 'Top'
$tit.Height = [int]($main.Height * 0.22)
$tit.ForeColor = [System.Drawing.Color]::White
$tit.Font = New-Object System.Drawing.Font('Segoe UI', 30, [System.Drawing.FontStyle]::Bold)
$tit.TextAlign = 'MiddleCenter'
$msg = New-Object System.Windows.Forms.Label
$msg.Text = '{m}'
$msg.Dock = 'Fill'
$msg.ForeColor = [System.Drawing.Color]::Gainsboro
$msg.Font = New-Object System.Drawing.Font('Segoe UI', 20)
$msg.TextAlign = 'MiddleCenter'
$msg.Padding = New-Object System.Windows.Forms.Padding(40)
if ($script:bloqueado) {{
  $script:resta = $script:seg
  $script:puedeCerrar = $false
  $cd = New-Object System.Windows.Forms.Label
  $cd.Dock = 'Bottom'
  $cd.Height = [int]($main.Height * 0.16)
  $cd.ForeColor = [System.Drawing.Color]::FromArgb(10,132,255)
  $cd.Font = New-Object System.Drawing.Font('Segoe UI', 24, [System.Drawing.FontStyle]::Bold)
  $cd.TextAlign = 'MiddleCenter'
  $cd.Text = 'Puedes continuar en {{0}}:{{1:d2}}' -f [int][math]::Floor($script:resta / 60), ($script:resta % 60)
  $script:cd = $cd
  foreach ($f in $script:forms) {{
    $f.Add_FormClosing({{ param($s, $e) if (-not $script:puedeCerrar) {{ $e.Cancel = $true }} }})
  }}
  $tm = New-Object System.Windows.Forms.Timer
  $tm.Interval = 1000
  $script:tm = $tm
  $tm.Add_Tick({{
    $script:resta -= 1
    if ($script:resta -le 0) {{
      $script:puedeCerrar = $true
      $script:tm.Stop()
      foreach ($f in $script:forms) {{ $f.Close() }}
    }} else {{
      $script:cd.Text = 'Puedes continuar en {{0}}:{{1:d2}}' -f [int][math]::Floor($script:resta / 60), ($script:resta % 60)
    }}
  }})
  $main.Controls.Add($msg)
  $main.Controls.Add($tit)
  $main.Controls.Add($cd)
  $tm.Start()
}} else {{
  $btn = New-Object System.Windows.Forms.Button
  $btn.Text = 'Aceptar'
  $btn.Dock = 'Bottom'
  $btn.Height = [int]($main.Height * 0.16)
  $btn.Font = New-Object System.Drawing.Font('Segoe UI', 18, [System.Drawing.FontStyle]::Bold)
  $btn.BackColor = [System.Drawing.Color]::FromArgb(10,132,255)
  $btn.ForeColor = [System.Drawing.Color]::White
  $btn.FlatStyle = 'Flat'
  $btn.Add_Click({{ $script:main.Close() }})
  $main.Controls.Add($msg)
  $main.Controls.Add($tit)
  $main.Controls.Add($btn)
  $main.AcceptButton = $btn
}}
$main.Add_Shown({{ $script:main.Activate(); $script:main.BringToFront() }})
foreach ($f in $script:forms) {{ if ($f -ne $script:main) {{ [void]$f.Show() }} }}
[void]$main.ShowDialog()
exit 0
}} catch {{
  exit 7
}}
";
    }

    /// <summary>Plan B: aviso simple de Windows (no bloquea; solo se muestra).</summary>
    private static bool MostrarMensajeSimple(string titulo, string mensaje)
    {
        try
        {
            // Stops at the first session that accepts the message.
            foreach (uint sesion in SesionUsuario.SesionesCandidatas())
            {
                // Lengths are in bytes of UTF-16 text. The style is information icon plus topmost,
                // with no timeout, and the call returns without waiting for a click.
                if (WTSSendMessageW(nint.Zero, (int)sesion, titulo, Encoding.Unicode.GetByteCount(titulo),
                        mensaje, Encoding.Unicode.GetByteCount(mensaje), 0x40 | 0x40000, 0, out _, false))
                {
                    Log.Info($"Aviso simple de relax enviado a la sesión {sesion}.");
                    return true;
                }
            }
            Log.Warn("No hay sesión activa para el aviso de relax.");
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("No se pudo mostrar el aviso de relax: " + ex.Message);
            return false;
        }
    }
}
