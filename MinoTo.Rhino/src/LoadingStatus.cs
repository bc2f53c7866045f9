/*
 * A label that, while IsLoading is set, draws a rotating arc above its center. A timer drives it
 * and runs only once the handle exists, the label is visible, loading is on and system animations
 * are allowed.
 */
using System.Runtime.InteropServices;

namespace MinoTo.Rhino;

internal sealed class LoadingStatus : System.Windows.Forms.Label
{
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 80 };
    private readonly bool animate;
    private bool loading = true;
    private int angle;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(
        uint action, uint parameter, out bool value, uint flags);

    public bool IsLoading
    {
        get => loading;
        set { loading = value; UpdateTimer(); Invalidate(); }
    }

    public LoadingStatus()
    {
        DoubleBuffered = true;
        timer.Tick += (_, _) =>
        {
            // 24 degrees per 80 ms tick gives one full turn in 15 ticks, about 1.2 s.
            angle = (angle + 24) % 360;
            if (IsLoading && Visible) Invalidate();
        };
        // If the query fails the spinner still animates, and a load failure of the native call
        // also falls back to animating.
        try { animate = !SystemParametersInfo(0x1042, 0, out var animations, 0) || animations; }
        catch (TypeLoadException) { animate = true; }
    }

    private void UpdateTimer()
    {
        if (timer is null) return;
        if (IsHandleCreated && Visible && IsLoading && animate) timer.Start();
        else timer.Stop();
    }

    protected override void OnVisibleChanged(System.EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdateTimer();
    }

    protected override void OnHandleCreated(System.EventArgs e)
    {
        base.OnHandleCreated(e);
        UpdateTimer();
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!IsLoading) return;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var pen = new System.Drawing.Pen(
            System.Drawing.Color.FromArgb(89, 131, 111), 2);
        // A 20 by 20 arc centred horizontally with its top 46 pixels above the middle, sweeping
        // 260 degrees from the current angle.
        e.Graphics.DrawArc(pen, Width / 2 - 10, Height / 2 - 46, 20, 20, angle, 260);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
