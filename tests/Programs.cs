using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Programs
{
    /// <summary>
    /// Starts a built program with redirected input and output: under Mono through the mono command,
    /// elsewhere directly.
    /// </summary>
    internal static Process Start(string program, params string[] args)
    {
        var quoted = string.Join(" ", args.Select(arg => "\"" + arg + "\""));
        var mono = Type.GetType("Mono.Runtime") != null;
        var info = new ProcessStartInfo(mono ? "mono" : program, mono ? "\"" + program + "\" " + quoted : quoted)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        return Process.Start(info);
    }

    internal static string Built(string name)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
    }
}
