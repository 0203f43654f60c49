/*
 * Declares two user32 imports: reading the foreground window and walking a window's ancestors.
 */
using System;
using System.Runtime.InteropServices;

static class Helper
{
    [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] internal static extern IntPtr GetAncestor(IntPtr window, uint flags);
}
