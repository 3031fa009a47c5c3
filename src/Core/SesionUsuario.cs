/*
 * Starts a program from the service on the desktop of a logged-on session by turning a token into
 * a primary token for that session and calling CreateProcessAsUserW. SesionesCandidatas gives the
 * target sessions and PrimeraSesion picks the first of them. The two public launchers differ only
 * in the token they start from: the session user's token, or the service's own token moved into
 * that session. LanzarConToken does the shared work and hands the open process handle to the
 * caller, who can wait on it with TerminoRapido and must release it with CerrarHandle. Every
 * failing Win32 call is logged through Fallo and turned into false.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ControlPc.Agent.Core;

/// <summary>
/// Lanza procesos en la sesión interactiva del usuario desde el servicio (que corre en la sesión 0,
/// sin escritorio visible), a través de la API de Windows (WTS, tokens y CreateProcessAsUser).
/// </summary>
public static class SesionUsuario
{
    /// <summary>
    /// Compared against the console session id so that this value is never added as a candidate;
    /// PrimeraSesion also leaves it in its out parameter when there is no session.
    /// </summary>
    private const uint SinSesion = 0xFFFFFFFF;
    /// <summary>
    /// Only enumerated sessions whose State equals this value are taken as candidates.
    /// </summary>
    private const int WTSActive = 0;
    private const uint TokenTodoAcceso = 0xF01FF;      // TOKEN_ALL_ACCESS
    private const uint AccesoMaximo = 0x02000000;      // MAXIMUM_ALLOWED
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    /// <summary>
    /// Information class passed to SetTokenInformation to rewrite the session id of the duplicated
    /// token.
    /// </summary>
    private const int TokenSessionId = 12;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNoWindow = 0x08000000;
    private const uint WaitObject0 = 0;

    /// <summary>
    /// Mirrors one entry of the array that WTSEnumerateSessionsW returns; its Marshal.SizeOf is the
    /// stride used to walk that array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public nint pWinStationName;
        public int State;
    }

    /// <summary>
    /// Field order must match the native startup structure that CreateProcessAsUserW reads;
    /// CharSet.Unicode marshals the string fields as wide strings for the W call, and only cb and
    /// lpDesktop are set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(nint hServer, int Reserved, int Version, out nint ppSessionInfo, out int pCount);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint pMemory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint SessionId, out nint phToken);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint ProcessHandle, uint DesiredAccess, out nint TokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint hExistingToken, uint dwDesiredAccess, nint lpTokenAttributes,
        int ImpersonationLevel, int TokenType, out nint phNewToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(nint TokenHandle, int TokenInformationClass, ref uint TokenInformation, int TokenInformationLength);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint lpEnvironment, nint hToken, bool bInherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint lpEnvironment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(nint hToken, string? lpApplicationName, StringBuilder lpCommandLine,
        nint lpProcessAttributes, nint lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
        nint lpEnvironment, string? lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(nint hProcess, out uint lpExitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Sesiones a las que se puede enviar un aviso: primero la de la consola física, luego las demás
    /// sesiones activas (escritorio remoto), cada una una sola vez.
    /// </summary>
    public static IEnumerable<uint> SesionesCandidatas()
    {
        // The console session is added first so that, with Distinct keeping each id at its first
        // position, it heads the list; when no console session is attached the call returns
        // SinSesion and nothing is added.
        var sesiones = new List<uint>();
        uint consola = WTSGetActiveConsoleSessionId();
        if (consola != SinSesion) sesiones.Add(consola);

        // A zero server handle means the local machine, with Reserved 0 and Version 1. If
        // enumeration fails, the failure is logged and only the console session, if any, is
        // returned.
        if (WTSEnumerateSessionsW(nint.Zero, 0, 1, out nint info, out int cantidad))
        {
            try
            {
                int tam = Marshal.SizeOf<WTS_SESSION_INFO>();
                for (int i = 0; i < cantidad; i++)
                {
                    // The buffer is a contiguous array of cantidad entries, so entry i sits i *
                    // tam bytes past info; WTSFreeMemory runs in finally even if reading an entry
                    // throws.
                    var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(info + i * tam);
                    if (s.State == WTSActive) sesiones.Add(s.SessionId);
                }
            }
            finally { WTSFreeMemory(info); }
        }
        else
        {
            Fallo("WTSEnumerateSessions");
        }
        // Distinct drops the second copy when the console session is also listed as active, e.g.
        // console 1 plus active sessions 1 and 3 gives 1, 3. The result may be empty.
        return sesiones.Distinct();
    }

    /// <summary>Lanza <c>exe args</c> como el usuario conectado a la primera sesión candidata.</summary>
    public static bool LanzarEnSesionActiva(string exe, string args, out nint proceso)
    {
        proceso = nint.Zero;
        if (!PrimeraSesion(out uint sesion)) return false;
        // This token already belongs to the target session, so LanzarConToken gets no session id;
        // the token is closed after the launch whether or not it succeeded.
        if (!WTSQueryUserToken(sesion, out nint token)) return Fallo("WTSQueryUserToken");
        try { return LanzarConToken(token, null, exe, args, out proceso); }
        finally { CloseHandle(token); }
    }

    /// <summary>Lanza <c>exe args</c> con el token del servicio (SYSTEM), en el escritorio de la primera sesión candidata.</summary>
    public static bool LanzarComoSistemaEnSesion(string exe, string args, out nint proceso)
    {
        proceso = nint.Zero;
        if (!PrimeraSesion(out uint sesion)) return false;
        // Starts from the service's own token, which is not tied to the user's session, so
        // LanzarConToken is given the session id to write into its duplicate.
        if (!OpenProcessToken(GetCurrentProcess(), TokenTodoAcceso, out nint token)) return Fallo("OpenProcessToken");
        try { return LanzarConToken(token, sesion, exe, args, out proceso); }
        finally { CloseHandle(token); }
    }

    /// <summary>True si el proceso terminó antes de <paramref name="ms"/> milisegundos, con su código de salida.</summary>
    public static bool TerminoRapido(nint proceso, int ms, out uint codigo)
    {
        codigo = 0;
        // WaitObject0 means the process handle became signalled, that is, the process exited
        // within ms; a timeout or failed wait returns false with codigo 0. Example: ms 2000 and a
        // process exiting with code 1 after 500 ms gives true and codigo 1. The handle stays open.
        return WaitForSingleObject(proceso, (uint)ms) == WaitObject0 && GetExitCodeProcess(proceso, out codigo);
    }

    /// <summary>
    /// Releases the handle that the launch methods return in proceso.
    /// </summary>
    public static void CerrarHandle(nint h) => CloseHandle(h);

    private static bool PrimeraSesion(out uint sesion)
    {
        foreach (uint s in SesionesCandidatas())
        {
            sesion = s;
            return true;
        }
        // The foreach returns on the first element, so reaching this point means
        // SesionesCandidatas was empty.
        sesion = SinSesion;
        Log.Warn("No hay ninguna sesión de usuario activa.");
        return false;
    }

    /// <summary>
    /// Duplica el token como primario (con <paramref name="sesion"/>, lo pasa a esa sesión) y crea el
    /// proceso en el escritorio winsta0\default, sin ventana de consola.
    /// </summary>
    private static bool LanzarConToken(nint token, uint? sesion, string exe, string args, out nint proceso)
    {
        proceso = nint.Zero;
        // CreateProcessAsUserW needs a primary token, so the incoming token is duplicated rather
        // than used directly; the duplicate is owned here and closed in finally.
        if (!DuplicateTokenEx(token, AccesoMaximo, nint.Zero, SecurityImpersonation, TokenPrimary, out nint primario))
            return Fallo("DuplicateTokenEx");
        nint entorno = nint.Zero;
        try
        {
            if (sesion is not null)
            {
                uint id = sesion.Value;
                // Only the duplicate is changed, so the service's own token keeps its session.
                if (!SetTokenInformation(primario, TokenSessionId, ref id, sizeof(uint))) return Fallo("SetTokenInformation");
            }
            // With bInherit false the block is built for the token's user instead of copied from
            // the service process; it is a Unicode block, which is why CreateUnicodeEnvironment is
            // passed below.
            if (!CreateEnvironmentBlock(out entorno, primario, false)) return Fallo("CreateEnvironmentBlock");

            // cb must hold the structure's size; naming winsta0\default puts the process on the
            // interactive desktop.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // A StringBuilder is passed because CreateProcessAsUserW may write into its
            // command-line buffer; exe is quoted so a path with spaces stays one token, and args
            // are appended as given.
            var linea = new StringBuilder($"\"{exe}\" {args}");
            if (!CreateProcessAsUserW(primario, null, linea, nint.Zero, nint.Zero, false,
                    CreateUnicodeEnvironment | CreateNoWindow, entorno, null, ref si, out var pi))
                return Fallo("CreateProcessAsUser");

            // Only the process handle is handed back, so the thread handle is closed here; the
            // caller owns proceso from now on.
            CloseHandle(pi.hThread);
            proceso = pi.hProcess;
            return true;
        }
        finally
        {
            // This finally also runs on every early return above, so the environment block, once
            // created, and the duplicate token are released on every path.
            if (entorno != nint.Zero) DestroyEnvironmentBlock(entorno);
            CloseHandle(primario);
        }
    }

    private static bool Fallo(string funcion)
    {
        // GetLastWin32Error works because each import that can fail declares SetLastError = true;
        // returning false lets callers write return Fallo(...).
        Log.Warn($"{funcion} falló (error Win32 {Marshal.GetLastWin32Error()}).");
        return false;
    }
}
