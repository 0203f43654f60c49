/*
 * Checks that BackgroundDesktop's constructor refuses to start, throwing InvalidOperationException
 * with a fixed message, for a program named like a document editor and for a program already
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class BackgroundDesktopTests
{
    internal static string DocumentProgram()
    {
        // A fresh folder for each call keeps the empty files of different tests apart.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "WINWORD.EXE");
        File.WriteAllBytes(path, new byte[0]);
        return path;
    }

    [Fact]
    public void RefusesADocumentProgram()
    {
        var refusal = Assert.Throws<InvalidOperationException>(() => new BackgroundDesktop(DocumentProgram(), ""));
        Assert.Equal("NATIVE_DOCUMENT_REQUIRED", refusal.Message);
    }

    [Fact]
    public void RefusesAnAiWindowForAProgramAlreadyRunning()
    {
        using (var running = Process.Start("sleep", "30"))
        {
            try
            {
                // Passing true here matches what Main passes for the "window" mode.
                var refusal = Assert.Throws<InvalidOperationException>(() => new BackgroundDesktop("/bin/sleep", "", true));
                Assert.Equal("NATIVE_PROGRAM_IN_USE", refusal.Message);
            }
            finally { running.Kill(); }
        }
    }
}
