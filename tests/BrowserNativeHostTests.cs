/*
 * Runs the built browser host as a child process, writing native-messaging frames to its standard
 * input and reading back every output byte. Each frame is a 4-byte length from BitConverter, so in
 * the machine's byte order, followed by the UTF-8 JSON body. The host is copied into
 * resources/agent under the stubs/app folder found by walking up from the test directory, and must
 * relay frames unchanged for the allowed origin and exit with 1 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class BrowserNativeHostTests
{
    const string Origin = "chrome-extension://abcdefghijklmnopabcdefghijklmnop/";

    static byte[] Message(string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        return BitConverter.GetBytes(body.Length).Concat(body).ToArray();
    }

    static int Run(string host, byte[] input, out byte[] output, params string[] args)
    {
        using (var process = Programs.Start(host, args))
        {
            process.StandardInput.BaseStream.Write(input, 0, input.Length);
            // Closing input marks the end of the messages; without it the host keeps waiting and
            // the output copy below never finishes.
            process.StandardInput.Close();
            using (var received = new MemoryStream())
            {
                process.StandardOutput.BaseStream.CopyTo(received);
                output = received.ToArray();
            }
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Puts the built host two folders below the stand-in for the desktop app, as the app ships it.
    /// </summary>
    static string HostBesideStandIn()
    {
        var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "app"))) folder = folder.Parent;
        var agent = Directory.CreateDirectory(Path.Combine(folder.FullName, "stubs", "app", "resources", "agent"));
        var host = Path.Combine(agent.FullName, "BrowserNativeHost.exe");
        File.Copy(Programs.Built("BrowserNativeHost.exe"), host, true);
        return host;
    }

    [Fact]
    public void RelaysNativeMessagesThroughTheApp()
    {
        var input = Message("{\"id\":1,\"text\":\"hello\"}").Concat(Message("{\"id\":2}")).ToArray();
        byte[] output;
        Assert.Equal(0, Run(HostBesideStandIn(), input, out output, Origin));
        Assert.Equal(input, output);
    }

    [Fact]
    public void RefusesAnyOtherOrigin()
    {
        var host = HostBesideStandIn();
        byte[] output;
        Assert.Equal(1, Run(host, Message("{}"), out output, "chrome-extension://abcdefghijklmnopabcdefghijklmnoq/"));
        // A missing origin argument is refused the same way as a wrong one.
        Assert.Equal(1, Run(host, Message("{}"), out output));
    }
}
