/*
 * Shows the manual in a read-only, vertically scrolling box filling the panel, or a message with
 * the path when the file is absent.
 */
namespace Dip2Tool;

/// <summary>
/// The operator's manual, read from Docs\manual.txt beside the executable.
/// </summary>
public sealed class ManualViewerPanel : UserControl
{
    public ManualViewerPanel()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Docs", "manual.txt");
        // CRLF becomes LF first, so every ending turns into a single Environment.NewLine.
        Controls.Add(new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White,
            Text = File.Exists(path)
                ? File.ReadAllText(path).Replace("\r\n", "\n").Replace("\n", Environment.NewLine)
                : "Руководство не найдено: " + path,
        });
    }
}
