/*
 * Runs the WinForms message loop for MainForm on an STA thread.
 */
namespace Dip2Tool;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }
}
