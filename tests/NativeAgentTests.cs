/*
 * Runs the built NativeAgent end to end, checking that a refused start and an unknown mode both
 * exit with 1.
 */
using Xunit;

public class NativeAgentTests
{
    [Fact]
    public void PrintsTheRefusalOfADocumentProgram()
    {
        using (var agent = Programs.Start(Programs.Built("NativeAgent.exe"), "hidden", BackgroundDesktopTests.DocumentProgram()))
        {
            // Closing input early keeps the agent from waiting on commands if it did start.
            agent.StandardInput.Close();
            Assert.Equal("NATIVE_DOCUMENT_REQUIRED", agent.StandardOutput.ReadToEnd().Trim());
            agent.WaitForExit();
            Assert.Equal(1, agent.ExitCode);
        }
    }

    [Fact]
    public void RefusesAWrongMode()
    {
        using (var agent = Programs.Start(Programs.Built("NativeAgent.exe"), "shown", "/bin/sleep"))
        {
            agent.WaitForExit();
            Assert.Equal(1, agent.ExitCode);
        }
    }
}
