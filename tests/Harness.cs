/*
 * Gives the tests one UI thread, a process reached through a serial port path, and a driver for
 * MainForm that finds controls by their text or captions. Ui.Run queues each test body to a single
 * STA thread and blocks until it finishes; the waiting helpers pump messages on that thread, so
 * they must be called inside such a body. Line starts a python3 script from the stubs folder and
 * counts lines of its output. Hex writes temporary Intel HEX files.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Dip2Tool;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs every test body on one STA thread that pumps WinForms messages, the way the program's own
/// message loop would.
/// </summary>
static class Ui
{
    private static readonly BlockingCollection<Action> Work = new();

    /// <summary>
    /// The thread lasts for the whole run and runs queued bodies one at a time in order; its
    /// WindowsFormsSynchronizationContext lets awaits in the form's code resume on it.
    /// </summary>
    static Ui()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var body in Work.GetConsumingEnumerable())
                body();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        // The exception is stored and rethrown on the calling thread, where ExceptionDispatchInfo
        // keeps its original stack trace.
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        });
        done.Wait();
        if (error != null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("Не дождались: " + what);
            // DoEvents lets the form's handlers, timers and awaited continuations run while the
            // condition is checked every 10 ms.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void Pump(int ms)
    {
        var sw = Stopwatch.StartNew();
        // The timeout is a second past the pause, so the wait ends on elapsed time rather than by
        // throwing.
        WaitUntil(() => sw.ElapsedMilliseconds >= ms, "пауза", ms + 1000);
    }
}

/// <summary>The device stand-in from stubs/ on its own pseudo-terminal.</summary>
sealed class Line : IDisposable
{
    private static int _count;
    private readonly Process _process;
    private readonly List<string> _output = new();

    /// <summary>
    /// Each Line in the process gets its own path, from /dev/ttyUSB81 upward.
    /// </summary>
    public string Port { get; } = $"/dev/ttyUSB{80 + Interlocked.Increment(ref _count)}";

    public Line(params int[] addresses)
    {
        var info = new ProcessStartInfo("python3",
            $"{Path.Combine(Repo.Root, "stubs", "dip2_line.py")} --link {Port} --addr {string.Join(" ", addresses)}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        _process = Process.Start(info)!;
        // Output arrives on another thread, so the list is locked here and in Count.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.Add(e.Data ?? ""); };
        _process.BeginOutputReadLine();
        // The constructor returns only after the script has printed a line containing ready.
        Ui.WaitUntil(() => Count("ready") > 0, "стенд готов");
    }

    /// <summary>Lines of the stand-in's output that contain the fragment.</summary>
    public int Count(string fragment)
    {
        lock (_output) return _output.Count(l => l.Contains(fragment));
    }

    public void Send(string command) => _process.StandardInput.WriteLine(command);

    public void Dispose()
    {
        // Kill may throw when the process has already exited; that is ignored so the wait and the
        // delete still run.
        try { _process.Kill(); } catch { }
        _process.WaitForExit();
        File.Delete(Port);
    }
}

static class Repo
{
    public static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        // TrimEnd makes GetDirectoryName go up one folder even when the path ends in a slash.
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return dir;
    }
}

/// <summary>The main window on screen, driven by the texts of its controls.</summary>
sealed class App : IDisposable
{
    public MainForm Form { get; } = new();

    public App()
    {
        Form.Show();
        Ui.Pump(300);
    }

    public IEnumerable<T> All<T>(Control? root = null) where T : Control
    {
        foreach (Control c in (root ?? Form).Controls)
        {
            if (c is T t) yield return t;
            foreach (var inner in All<T>(c)) yield return inner;
        }
    }

    public T Find<T>(string text, Control? root = null) where T : Control =>
        All<T>(root).First(c => c.Text == text);

    public TabPage Tab(string text)
    {
        // Selecting the page through its TabControl and pumping lets the page show before its
        // controls are used.
        var page = Find<TabPage>(text);
        ((TabControl)page.Parent).SelectedTab = page;
        Ui.Pump(100);
        return page;
    }

    /// <summary>The control that stands after a caption: the next cell of its table or its row.</summary>
    public T Beside<T>(string caption, Control? root = null, int occurrence = 0) where T : Control
    {
        // occurrence picks among labels sharing a caption, e.g. 1 for the second of two identical
        // captions.
        var label = All<Label>(root).Where(l => l.Text == caption).ElementAt(occurrence);
        var next = label.Parent is TableLayoutPanel grid
            ? grid.GetControlFromPosition(grid.GetColumn(label) + 1, grid.GetRow(label))
            : label.Parent.Controls[label.Parent.Controls.GetChildIndex(label) + 1];
        // When the neighbour is a container, its first direct child of type T is returned.
        return next as T ?? next.Controls.OfType<T>().First();
    }

    public void Click(string text)
    {
        var button = Find<Button>(text);
        Assert.True(button.Enabled, $"кнопка «{text}» недоступна");
        var onScreen = button.RectangleToScreen(button.ClientRectangle);
        // Every ancestor's client area must hold the whole button, so a clipped or scrolled-away
        // button fails the test instead of being clicked.
        for (var parent = button.Parent; parent != null; parent = parent.Parent)
            Assert.True(parent.RectangleToScreen(parent.ClientRectangle).Contains(onScreen), $"кнопка «{text}» вне видимой части окна");
        button.PerformClick();
    }

    /// <summary>Clicks, answers the message box that opens with the given button, returns its text.</summary>
    public string ClickAnswering(string text, string answer)
    {
        string? seen = null;
        // The timer must start before Click: the message box is modal, so Click returns only after
        // it closes, and the ticks run inside its loop.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (box == null) return;
            timer.Stop();
            // A non-public field named msgbox_text supplies the message when the box type has one;
            // otherwise the box's caption is used.
            seen = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string ?? box.Text;
            box.Controls.OfType<Button>().First(b => b.Text == answer).PerformClick();
        };
        timer.Start();
        Click(text);
        Ui.WaitUntil(() => seen != null, "окно сообщения");
        return seen!;
    }

    /// <summary>True when a control outside the manual shows the fragment.</summary>
    public bool Shows(string fragment) =>
        All<Control>().Any(c => c.Text.Contains(fragment) && c.Parent is not ManualViewerPanel);

    public void WaitText(string fragment, int timeoutMs = 10000) =>
        Ui.WaitUntil(() => Shows(fragment), fragment, timeoutMs);

    public void Open(Line line)
    {
        Click("↻");
        // The list is refreshed first so it holds the port path of the Line just created.
        Beside<ComboBox>("COM:").SelectedItem = line.Port;
        Click("Открыть");
        WaitText("ПОРТ ОТКРЫТ: " + line.Port);
    }

    /// <summary>Opens the port and connects sensor 1's bootloader by command.</summary>
    public void ConnectBoot(Line line)
    {
        Open(line);
        Tab("Бутлоадер");
        Click("Подключить бутлоадер");
        WaitText("Boot: OK  v2");
    }

    /// <summary>Points the boot panel at absent sensor 2 until a keep-alive goes out, then back at 1.</summary>
    public void AwaitKeepAliveToAbsentSensor(Line line)
    {
        var address = Beside<NumericUpDown>("Адрес:");
        address.Value = 2;
        // Sensor 2 is not among the script's addresses here, so the keep-alive seen as rx FF 02 B0
        // goes unanswered.
        Ui.WaitUntil(() => line.Count("rx FF 02 B0") > 0, "keep-alive", 5000);
        address.Value = 1;
    }

    /// <summary>The unanswered keep-alive finished before the boot log's last entry of the step.</summary>
    public void AssertKeepAliveEndedBefore(string step)
    {
        var log = All<RichTextBox>().Single().Text;
        // The range starting at 0 fails both when the message is missing (-1) and when it comes
        // after the step's last entry.
        Assert.InRange(log.IndexOf("Keep-alive: boot не ответил"), 0, log.LastIndexOf(step));
    }

    public void Dispose()
    {
        Form.Close();
        Form.Dispose();
        Ui.Pump(100);
    }
}

/// <summary>Intel HEX files written by the tests.</summary>
static class Hex
{
    public static string Record(int type, int address, params byte[] data)
    {
        // Length, big-endian address and type precede the data; the last byte makes the record sum
        // to 0 mod 256, e.g. Record(1, 0) gives :00000001FF.
        var bytes = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToList();
        bytes.Add((byte)-bytes.Sum(b => b));
        return ":" + string.Concat(bytes.Select(b => b.ToString("X2")));
    }

    public static string Write(params string[] lines)
    {
        var path = Path.Combine(Path.GetTempPath(), $"dip2-{Guid.NewGuid():N}.hex");
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>300 bytes of firmware from address 0, 16 to a record, then the end record.</summary>
    public static string Firmware() => Write(Enumerable.Range(0, 19)
        .Select(r => Record(0, r * 16, Enumerable.Range(r * 16, Math.Min(16, 300 - r * 16)).Select(i => (byte)(i * 7 + 1)).ToArray()))
        .Concat(new[] { Record(1, 0) }).ToArray());
}
