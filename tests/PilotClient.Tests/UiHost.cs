/*
 * A test harness that starts the real main window once and lets tests reach into it. Private wraps
 * reflection over any member, and WaitFor polls a condition. UiHost runs the form's message loop
 * on its own STA thread and marshals every read, write and call onto it with Invoke. The ui
 * collection hands all test classes the same UiHost. Parallel runs are turned off for the assembly
 * because the tests share one window, one log and one set of files.
 */
using System.Diagnostics;
using System.Reflection;
using PilotClient;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PilotClient.Tests;

/// <summary>Reflection on the program's own private members, as the tests drive it.</summary>
public static class Private
{
    private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    public static object? Call(object target, string method, params object?[] args) =>
        (target as Type ?? target.GetType()).GetMethod(method, Any)!.Invoke(target is Type ? null : target, args);

    public static T Get<T>(object target, string member)
    {
        var t = target.GetType();
        var f = t.GetField(member, Any);
        // Fields are tried before properties; if neither exists, the null-forgiving access throws.
        return (T)(f != null ? f.GetValue(target) : t.GetProperty(member, Any)!.GetValue(target))!;
    }

    public static void Set(object target, string field, object? value) => target.GetType().GetField(field, Any)!.SetValue(target, value);

    public static void WaitFor(Func<bool> done, string what, int ms = 20000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Checks about every 100 ms and fails the test once the limit passes, 20 seconds by
            // default.
            if (clock.ElapsedMilliseconds > ms) Assert.Fail("timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }
}

/// <summary>The main window, started once as Program.Main does, on its own UI thread.</summary>
public sealed class UiHost : IDisposable
{
    public const string Callsign = "CES1234", Password = "RT7K2M9Q4X1Z";
    public readonly MainForm Form;

    public UiHost()
    {
        MainForm? form = null;
        var shown = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            form = new MainForm();
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        }) { IsBackground = true };
        // WinForms needs an STA thread. The thread is background so it does not keep the test
        // process alive.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Form is only set once the window is shown, so every test can invoke on it.
        if (!shown.Wait(30000)) throw new TimeoutException("the main window did not open");
        Form = form!;
    }

    public T Ui<T>(Func<T> f) => (T)Form.Invoke(f);

    public void Ui(Action a) => Form.Invoke(a);

    /// <summary>Runs one of the window's async methods on the UI thread and waits for it.</summary>
    public void Await(string method, params object?[] args)
    {
        // The async method starts on the UI thread, where its awaits resume. The test thread does
        // the blocking wait, since a wait on the UI thread would stop those continuations from
        // running.
        var task = Ui(() => (Task)Private.Call(Form, method, args)!);
        Assert.True(task.Wait(60000), method + " did not finish");
    }

    public string Log => Ui(() => Private.Get<TextBox>(Form, "_txtLog").Text);

    public string Text(string control) => Ui(() => Private.Get<Control>(Form, control).Text);

    /// <summary>Waits until the log, after position <paramref name="from"/>, holds the text.</summary>
    public string WaitLog(string text, int from, int ms = 20000)
    {
        Private.WaitFor(() => Log.IndexOf(text, from, StringComparison.Ordinal) >= 0, "log: " + text, ms);
        return Log.Substring(from);
    }

    public bool LoggedIn => Ui(() => Private.Get<bool>(Form, "IsLoggedIn"));

    /// <summary>Logs in through the form's own login (logging out first when another account is in).</summary>
    public void Login(string callsign = Callsign, string password = Password)
    {
        var voice = Ui(() => Private.Get<Rentatra.Client.Shared.MumbleClient?>(Form, "_voice"));
        // Returns early when the same callsign is already in and voice is ready.
        if (LoggedIn && voice?.Ready == true && Text("_txtCall") == callsign) return;
        if (LoggedIn) Ui(() => Private.Call(Form, "DoLogout"));
        Ui(() =>
        {
            Private.Get<TextBox>(Form, "_txtCall").Text = callsign;
            Private.Get<TextBox>(Form, "_txtPass").Text = password;
        });
        Await("DoLogin");
        Assert.True(Ui(() => Private.Get<Rentatra.Client.Shared.MumbleClient?>(Form, "_voice"))?.Ready, "voice is not up after login");
    }

    /// <summary>
    /// Closing the form ends Application.Run on the UI thread.
    /// </summary>
    public void Dispose() => Ui(() => Form.Close());
}

[CollectionDefinition("ui")]
public class UiCollection : ICollectionFixture<UiHost>
{
}
