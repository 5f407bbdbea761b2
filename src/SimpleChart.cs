/*
 * Keeps the last 300 pairs of loop values and repaints after each new pair, scaling the y axis to
 * the lowest and highest values held across both loops.
 */
namespace Dip2Tool;

/// <summary>
/// Live values of both loops over time, one point per successful poll, scaled to the points held.
/// Loop 1 is drawn blue, loop 2 red.
/// </summary>
public sealed class SimpleChart : Control
{
    private const int MaxPoints = 300;
    private readonly List<(int Live1, int Live2)> _points = new();

    public SimpleChart()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.White;
    }

    public void AddPoint(int live1, int live2)
    {
        _points.Add((live1, live2));
        if (_points.Count > MaxPoints)
            _points.RemoveAt(0);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Two points are the fewest that make a line.
        if (_points.Count < 2) return;
        var min = _points.Min(p => Math.Min(p.Live1, p.Live2));
        var max = _points.Max(p => Math.Max(p.Live1, p.Live2));
        // At least 1, so when all values are equal both lines lie on the bottom edge instead of
        // dividing by zero.
        var range = Math.Max(1, max - min);
        var area = Rectangle.Inflate(ClientRectangle, -8, -8);
        if (area.Width < 2 || area.Height < 2) return;

        // X is spaced for MaxPoints slots, so a short history fills only the left part of the
        // area.
        PointF ToScreen(int index, int value) => new(
            area.Left + (float)area.Width * index / (MaxPoints - 1),
            area.Bottom - (float)area.Height * (value - min) / range);

        using var pen1 = new Pen(Color.RoyalBlue, 2);
        using var pen2 = new Pen(Color.Firebrick, 2);
        e.Graphics.DrawLines(pen1, _points.Select((p, i) => ToScreen(i, p.Live1)).ToArray());
        e.Graphics.DrawLines(pen2, _points.Select((p, i) => ToScreen(i, p.Live2)).ToArray());
    }
}
