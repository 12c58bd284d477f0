/*
 * OnRender rebuilds a 160-point wave geometry and 12 horizontal lines on every pass. Because Phase
 * is registered with AffectsRender, changing it, for example from an animation, triggers that
 * redraw.
 */
using System.Windows;
using System.Windows.Media;

namespace ZalreDor.Visuals;

/// <summary>
/// Pseudo-3D-Waveform: eine über <see cref="Phase"/> animierbare Wellenlinie,
/// deren Ausschlag nach rechts perspektivisch zunimmt, über einem Raster aus Horizontlinien.
/// </summary>
public sealed class Waveform3DControl : FrameworkElement
{
    public static readonly DependencyProperty PhaseProperty = DependencyProperty.Register(
        nameof(Phase), typeof(double), typeof(Waveform3DControl),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Phase
    {
        get => (double)GetValue(PhaseProperty);
        set => SetValue(PhaseProperty, value);
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var w = ActualWidth; var h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(5,10,22)), new Pen(new SolidColorBrush(Color.FromRgb(40,120,180)),1), new Rect(0,0,w,h),10,10);
        // The grid fills the band from 28 to 58 percent of the height, and the wave swings around
        // the band's lower edge.
        double floorY = h*0.28, horizonY = h*0.58;
        var g = new StreamGeometry();
        using(var c=g.Open())
        {
            for(int i=0;i<160;i++)
            {
                // Dividing by 159 puts the first point at 0 and the last at the right edge.
                double x=i*w/159;
                // The weights 0.55, 0.30 and 0.15 sum to 1, so wave stays within -1..1; only the
                // first term moves with Phase.
                double wave=Math.Sin(i*.31+Phase)*.55+Math.Sin(i*.11)*.30+Math.Sin(i*.71)*.15;
                double depth=.25+.75*(i/159.0);
                // Example: at h = 200 the swing is at most 12 px either way at the left end, where
                // depth is 0.25, and 48 px at the right end, where depth is 1.
                double y=horizonY+wave*h*.24*depth;
                if(i==0)c.BeginFigure(new Point(x,y),false,false); else c.LineTo(new Point(x,y),true,false);
            }
        }
        g.Freeze();
        // Angle 0 makes the gradient run horizontally from left to right.
        dc.DrawGeometry(null,new Pen(new LinearGradientBrush(Color.FromRgb(0,220,255),Color.FromRgb(190,40,255),0),2.2),g);
        for(int z=0;z<12;z++)
        {
            // z stops at 11, so the last line sits one step above horizonY.
            double y=floorY+(horizonY-floorY)*z/12;
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(50,30,140,210)),.5),new Point(0,y),new Point(w,y));
        }
    }
}
