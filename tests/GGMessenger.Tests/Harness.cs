// Test helpers: the stub server on a free port, the program started through its own Main on a
// UI thread of its own, a second account on a plain Conn, and ways to find and answer the forms
// the program opens (Application.OpenForms).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

namespace GGMessenger.Tests;

[CollectionDefinition("app", DisableParallelization = true)]
public class AppCollection { }

public sealed class Server : IDisposable
{
    static int _next = (int)(DateTime.UtcNow.Ticks / 10_000_000 % 100_000) * 100 + 10_000_000;
    public static readonly string Root = FindRoot();
    static readonly string Data = Path.Combine(Path.GetTempPath(), "ggm-test-server");
    readonly Process _p;
    public readonly int Port;
    public readonly long[] Users;
    public string Address => "127.0.0.1:" + Port;

    static Server()
    {
        // The program's data folder (settings, history, keys, pins) for this test run only.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "ggm-test-home-" + Process.GetCurrentProcess().Id));
    }

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "GGMessenger.slnx"))) d = Path.GetDirectoryName(d.TrimEnd('/'))!;
        return d;
    }

    public Server(int users = 2, string extra = "")
    {
        Users = Enumerable.Range(0, users).Select(_ => (long)Interlocked.Increment(ref _next)).ToArray();
        TcpListener l = new(IPAddress.Loopback, 0);
        l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        string dll = Path.Combine(Root, "stubs", "server", "bin", "Debug", "net10.0", "Server.dll");
        if (!File.Exists(dll)) Process.Start("dotnet", $"build \"{Path.Combine(Root, "stubs", "server")}\"")!.WaitForExit();
        string args = $"\"{dll}\" --port {Port} --data \"{Data}\" " + string.Join(" ", Users.Select(u => $"--user {u}:{Password(u)}")) + " " + extra;
        _p = Process.Start(new ProcessStartInfo("dotnet", args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var ready = Task.Run(() => { string? s; while ((s = _p.StandardOutput.ReadLine()) != null && !s.StartsWith("listening")) { } });
        if (!ready.Wait(30_000)) throw new TimeoutException("serwer nie wystartował");
    }

    public static string Password(long n) => "pw" + n;

    public void Stop() { try { _p.Kill(); _p.WaitForExit(5000); } catch { } }
    public void Dispose() => Stop();
}

/// <summary>A second account (or a second connection of the same one) on the program's own Conn.</summary>
public sealed class Peer : IDisposable
{
    public readonly Conn C;
    public readonly long Num;
    readonly BlockingCollection<JsonElement> _events = new();

    public Peer(Server s, long num)
    {
        Num = num;
        C = Conn.ConnectAsync(s.Address).GetAwaiter().GetResult();
        C.Event += e => _events.Add(e);
        Assert.True(J.Ok(Call("login", ("num", num), ("password", Server.Password(num)))));
    }

    public JsonElement Call(string cmd, params (string Key, object? Value)[] fields)
    {
        Dictionary<string, object?> d = new() { ["cmd"] = cmd };
        foreach (var (k, v) in fields) d[k] = v;
        var t = C.CallAsync(d);
        Assert.True(t.Wait(10_000), cmd + " bez odpowiedzi");
        return t.Result;
    }

    /// <summary>The next event of this kind that passes the test; others are dropped.</summary>
    public JsonElement Wait(string ev, Func<JsonElement, bool>? ok = null, int ms = 10_000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (_events.TryTake(out var e, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            if (J.Str(e, "ev") == ev && (ok == null || ok(e))) return e;
        throw new TimeoutException("brak zdarzenia " + ev);
    }

    /// <summary>Makes two accounts contacts of each other.</summary>
    public static void Befriend(Server s, long a, long b)
    {
        using Peer pa = new(s, a), pb = new(s, b);
        Assert.True(J.Ok(pa.Call("contact_add", ("num", b))));
        pb.Wait("auth_request");
        Assert.True(J.Ok(pb.Call("auth_accept", ("num", a))));
    }

    public void Dispose() => C.Dispose();
}

/// <summary>The program started through its own Main, logged in as one account.</summary>
public sealed class App : IDisposable
{
    /// <summary>
    /// Every start runs on this one thread: under Mono the Windows Forms synchronization context
    /// belongs to the first thread that ran a form, so the program's awaits come back only there.
    /// </summary>
    static readonly BlockingCollection<Action> Starts = new();
    static App()
    {
        Thread t = new(() => { foreach (var run in Starts.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>Runs code that makes controls on that same thread, and waits for it.</summary>
    public static void OnUiThread(Action a)
    {
        Exception? error = null;
        using ManualResetEventSlim done = new();
        Starts.Add(() => { try { a(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        done.Wait();
        if (error != null) throw error;
    }

    readonly ManualResetEventSlim _ended = new();
    public MainForm Main = null!;
    public readonly long Me;

    public App(Server s, long me, bool login = true)
    {
        Me = me;
        Environment.SetEnvironmentVariable("GGM_SERVER", s.Address);
        Starts.Add(() => { try { typeof(MainForm).Assembly.EntryPoint!.Invoke(null, null); } finally { _ended.Set(); } });
        if (login) Main = LogIn(me, Server.Password(me));
    }

    /// <summary>Fills the login dialog and waits for the main window.</summary>
    public MainForm LogIn(long num, string password)
    {
        var login = Ui.Wait<LoginForm>();
        Ui.Do(login, () =>
        {
            var boxes = Ui.All<XpTextBox>(login).ToList();
            boxes[0].Text = num.ToString();
            boxes[1].Text = password;
            Ui.All<XpButton>(login).First(b => b.Text == "Zaloguj").PerformClick();
        });
        return Main = Ui.Wait<MainForm>(f => f.Visible);
    }

    public bool Ended => _ended.IsSet;

    public void Dispose()
    {
        // Under Mono the program may not end when told to right after a modal window closed.
        Thread.Sleep(300);
        foreach (Form f in Ui.Forms()) if (f is not MainForm && !f.IsDisposed) try { Ui.Post(f, f.Close); } catch { }
        if (Main is { IsDisposed: false }) Ui.Post(Main, () => Ui.Menu(Main, "Zakończ").PerformClick());
        if (!_ended.Wait(10_000)) throw new TimeoutException("program się nie zakończył: " + string.Join(", ", Ui.Forms().Select(f => f.GetType().Name + " " + f.Text)));
    }
}

public static class Ui
{
    public static List<Form> Forms()
    {
        for (int i = 0; ; i++)
            try { return Application.OpenForms.Cast<Form>().ToList(); }
            catch (InvalidOperationException) when (i < 20) { Thread.Sleep(20); }
    }

    public static T Wait<T>(Func<T, bool>? ok = null, int ms = 15_000) where T : Form
    {
        T? found = null;
        Until(() => (found = Forms().OfType<T>().FirstOrDefault(f => !f.IsDisposed && f.IsHandleCreated && Get(f, () => f.Visible) && (ok == null || Get(f, () => ok(f))))) != null, ms, typeof(T).Name);
        return found!;
    }

    /// <summary>A form (a dialog, a message box) whose title is this text.</summary>
    public static Form WaitTitle(string title, int ms = 15_000) => Wait<Form>(f => f.Visible && f.Text == title, ms);

    public static void Until(Func<bool> cond, int ms = 15_000, string what = "warunek")
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!cond())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("nie doczekano się: " + what);
            Thread.Sleep(50);
        }
    }

    public static void Do(Control c, Action a) => c.Invoke(a);
    public static T Get<T>(Control c, Func<T> f) => (T)c.Invoke(f);
    /// <summary>For what opens a modal dialog: the test thread does not wait for it.</summary>
    public static void Post(Control c, Action a) => c.BeginInvoke(a);

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t) yield return t;
            foreach (var d in All<T>(c)) yield return d;
        }
    }

    /// <summary>A menu item by its text, anywhere in the form's menus and context menus.</summary>
    public static ToolStripMenuItem Menu(Control form, string text)
    {
        IEnumerable<ToolStripItem> Items(ToolStripItemCollection items) =>
            items.Cast<ToolStripItem>().SelectMany(i => i is ToolStripMenuItem m ? Items(m.DropDownItems).Prepend(i) : [i]);
        var strips = All<ToolStrip>(form).Concat(All<Control>(form).Select(c => c.ContextMenuStrip).OfType<ToolStrip>());
        return strips.SelectMany(s => Items(s.Items)).OfType<ToolStripMenuItem>().First(i => i.Text == text);
    }

    /// <summary>Clicks a menu item on the form's thread without waiting for what it opens.</summary>
    public static void Click(Form f, string menu) => Post(f, () => Menu(f, menu).PerformClick());

    /// <summary>The text a message box shows (Mono draws it from a private field).</summary>
    public static string Text(Form box) =>
        box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(fi => fi.FieldType == typeof(string))
            .Select(fi => fi.GetValue(box) as string).FirstOrDefault(s => s is { Length: > 0 } && s != box.Text) ?? "";

    /// <summary>Waits for a message box with this caption whose text contains the given part,
    /// answers it and returns its text.</summary>
    public static string Answer(string part, DialogResult answer = DialogResult.OK, string caption = "Gawędka")
    {
        var box = Wait<Form>(f => f.Visible && f.GetType().Name.Contains("MessageBox") && f.Text == caption && Text(f).Contains(part));
        string text = Text(box);
        Do(box, () => { box.DialogResult = answer; box.Close(); });
        // Under Mono the box's own message loop ends only at the next message on its thread.
        if (Forms().FirstOrDefault(f => !f.IsDisposed && f.IsHandleCreated) is { } any) Do(any, () => { });
        return text;
    }

    /// <summary>Answers a Prompt dialog with this title.</summary>
    public static void Prompt(string title, string text)
    {
        var f = WaitTitle(title);
        Do(f, () => { All<XpTextBox>(f).First().Text = text; All<XpButton>(f).First(b => b.Text == "OK").PerformClick(); });
    }

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;
}
