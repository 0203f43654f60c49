/*
 * Starts a program through BackgroundDesktop in hidden, window or probe mode, prints the process
 * id, then answers one command per input line until input ends or "close" arrives, disposing the
 * desktop afterwards. Commands other than capture and bare status rely on the desktop's guard;
 * capture saves a PNG of the process's main window.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Linq;

static class NativeAgent
{
  // The main window of the started process, or zero where it has none or has gone.
  static IntPtr Window(BackgroundDesktop desktop)
  {
    try {
      using (var process = Process.GetProcessById(desktop.Pid))
        return process.MainWindowHandle;
    }
    catch (ArgumentException) { return IntPtr.Zero; }
    catch (InvalidOperationException) { return IntPtr.Zero; }
  }

  /// <summary>
  /// Checks run in order: bare status needs no guard, metrics needs no window, and every other
  /// accepted command needs a live main window, which becomes the guard's primary when there is a
  /// guard.
  /// </summary>
  static string Answer(BackgroundDesktop desktop, string command)
  {
    var guard = desktop.Guard;
    var guarded = command == "status" || command == "metrics" || command == "detach" || command == "return";
    if (command == "status" && guard == null)
      return "Running=" + desktop.Running;
    // Because && binds tighter than ||, this refuses a guarded command when there is no guard, and
    // any other command not starting with "capture ".
    if (guarded && guard == null || !guarded && !command.StartsWith("capture "))
      return "UNSUPPORTED";
    if (command == "metrics")
      return guard.Metrics().ToString();
    var window = Window(desktop);
    if (window == IntPtr.Zero)
      return desktop.Missing;
    if (guard != null)
      guard.SetPrimary(window);
    if (command == "status")
      return "Running=" + desktop.Running + " Closed=" + guard.Closed + " Manual=" + guard.Manual
        + " Violations=" + guard.Violations + " IsParked=" + guard.IsParked(window)
        + " OriginalStyle=0x" + guard.OriginalStyle(window).ToString("X");
    if (command == "detach")
      return guard.Detach().ToString();
    if (command == "return") {
      guard.Return();
      return "RETURNED";
    }
    string outcome;
    using (var frame = WindowCapture.TryCapture(window, out outcome))
      if (frame != null)
        frame.Save(command.Substring("capture ".Length), ImageFormat.Png);
    return outcome;
  }

  // Usage: NativeAgent.exe hidden|window|probe PROGRAM [ARGUMENT...]
  static int Main(string[] args)
  {
    if (args.Length < 2 || args[0] != "hidden" && args[0] != "window" && args[0] != "probe")
      return 1;
    // Each argument is quoted and preceded by a space, as the command line after the quoted path needs.
    var arguments = string.Concat(args.Skip(2).Select(argument => " \"" + argument + "\""));
    BackgroundDesktop desktop;
    try {
      desktop = new BackgroundDesktop(args[1], arguments, args[0] == "window", args[0] == "probe");
    }
    catch (InvalidOperationException exception) {
      Console.WriteLine(exception.Message);
      return 1;
    }
    using (desktop) {
      // Window look-ups from this thread then reach the hidden desktop.
      if (args[0] == "hidden")
        desktop.Enter();
      Console.WriteLine(desktop.Pid);
      string command;
      while ((command = Console.ReadLine()) != null && command != "close")
        Console.WriteLine(Answer(desktop, command));
    }
    return 0;
  }
}
