/*
 * Relays stdin and stdout between the browser and a script run by a sibling executable in Node
 * mode, returning the child's exit code, or 1 for a rejected origin or any failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

static class BrowserNativeHost
{
  static async Task ForwardInput(Stream input, Stream destination)
  {
    // Disposing the destination after the copy closes the child's stdin, so it sees end of input.
    using (destination)
      await input.CopyToAsync(destination);
  }

  static int Main(string[] args)
  {
    // Accepts only a chrome-extension origin whose ID is 32 letters from a to p.
    if (args.Length == 0 || !Regex.IsMatch(args[0], "^chrome-extension://[a-p]{32}/$"))
      return 1;
    try {
      var agent = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
      // The executable sits two directories above this one, and the script lies in app.asar one
      // directory above.
      var data = agent.Parent;
      var info = new ProcessStartInfo(
        Path.Combine(data.Parent.FullName, "Torsaza.exe"), 
        "\"" + Path.Combine(data.FullName, "app.asar", "browser-native-host.cjs") + "\" " + args[0]);
      info.UseShellExecute = false;
      info.CreateNoWindow = true;
      info.RedirectStandardInput = true;
      info.RedirectStandardOutput = true;
      info.RedirectStandardError = true;
      info.EnvironmentVariables["ELECTRON_RUN_AS_NODE"] = "1";
      using (var process = Process.Start(info)) {
        var inputTask = ForwardInput(Console.OpenStandardInput(), process.StandardInput.BaseStream);
        // Stderr is drained so the child cannot block on a full pipe.
        var errorTask = process.StandardError.BaseStream.CopyToAsync(Stream.Null);
        process.StandardOutput.BaseStream.CopyToAsync(Console.OpenStandardOutput()).GetAwaiter().GetResult();
        process.WaitForExit();
        return process.ExitCode;
      }
    }
    catch { return 1; }
  }
}
