using System.Runtime.InteropServices;

sealed partial class AiWindowGuard
{
    /// <summary>
    /// The shell's taskbar list, created through COM and used through TaskbarList.
    /// </summary>
    [ComImport, Guid("56FDF344-FD6D-11D0-958A-006097C9A090")]
    sealed class ShellTaskbar
    {
    }
}
