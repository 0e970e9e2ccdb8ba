namespace SmartDockDeploymentApp.Views;

/// <summary>
/// A ring: a full circle in BackgroundStokeColor with an arc of Progress (0-100) in Color,
/// drawn clockwise from the top with a line Stroke wide. Easing animates a change of Progress;
/// Spin keeps the ring turning. Animations run once the view has a handler.
/// </summary>
public class CircularProgressView : GraphicsView, IDrawable
{
    /// <summary>
    /// The default's runtime type becomes the property type, so defaults are written as 0d and 10d.
    /// A plain 0 would make an int property, and the double getter's cast would then fail.
    /// </summary>
    public static readonly BindableProperty ProgressProperty = Create(nameof(Progress), 0d);
    public static readonly BindableProperty StrokeProperty = Create(nameof(Stroke), 10d);
    public static readonly BindableProperty ColorProperty = Create(nameof(Color), Colors.Green);
    public static readonly BindableProperty BackgroundStokeColorProperty = Create(nameof(BackgroundStokeColor), Colors.LightGray);
    public static readonly BindableProperty EasingProperty = Create(nameof(Easing), false);
    public static readonly BindableProperty SpinProperty = Create(nameof(Spin), false);

    /// <summary>
    /// This is the progress value actually drawn. While an eased change runs it trails Progress.
    /// </summary>
    double shown;

    public CircularProgressView()
    {
        Drawable = this;
        // A Spin set before a handler existed started no animation, so it starts here. Falling
        // through Update also redraws at the current Progress.
        HandlerChanged += (s, e) => Update(nameof(Spin));
    }

    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }

    public double Stroke { get => (double)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

    public Color BackgroundStokeColor { get => (Color)GetValue(BackgroundStokeColorProperty); set => SetValue(BackgroundStokeColorProperty, value); }

    public bool Easing { get => (bool)GetValue(EasingProperty); set => SetValue(EasingProperty, value); }

    public bool Spin { get => (bool)GetValue(SpinProperty); set => SetValue(SpinProperty, value); }

    static BindableProperty Create(string name, object value) => BindableProperty.Create(name, value.GetType(), typeof(CircularProgressView), value,
        propertyChanged: (b, o, n) => ((CircularProgressView)b).Update(name));

    void Update(string name)
    {
        if (Handler != null && name == nameof(Spin))
        {
            // Aborting first keeps two rotations from stacking. The repeat callback re-reads Spin
            // on every turn.
            this.AbortAnimation(nameof(Spin));
            if (Spin)
                new Animation(v => Rotation = v, 0, 360).Commit(this, nameof(Spin), length: 1000, repeat: () => Spin);
        }
        if (Handler != null && name == nameof(Progress) && Easing)
        {
            // The animation starts from shown, so a new Progress set mid-animation continues from
            // the value on screen instead of jumping back.
            new Animation(v => { shown = v; Invalidate(); }, shown, Progress, Microsoft.Maui.Easing.CubicOut).Commit(this, nameof(Progress), length: 500);
            return;
        }
        // Without Easing or a handler, Progress is drawn at once. Every other property change also
        // lands here.
        shown = Progress;
        Invalidate();
    }

    public void Draw(ICanvas canvas, RectF rect)
    {
        float stroke = (float)Stroke;
        // The stroke is centred on the path, so insetting by one stroke keeps it inside rect. For
        // example, a 100x80 rect with stroke 10 gives size 70.
        float size = Math.Min(rect.Width, rect.Height) - stroke;
        if (size <= 0)
            return;
        float x = rect.Center.X - size / 2, y = rect.Center.Y - size / 2;
        // 3.6 degrees per percent; 25 gives 90.
        float sweep = (float)(Math.Clamp(shown, 0, 100) * 3.6);
        canvas.StrokeSize = stroke;
        canvas.StrokeColor = BackgroundStokeColor;
        canvas.DrawEllipse(x, y, size, size);
        canvas.StrokeColor = Color;
        canvas.StrokeLineCap = LineCap.Round;
        // A 360 degree arc starts and ends at the same angle, so a full ring is drawn as an
        // ellipse.
        if (sweep >= 360)
            canvas.DrawEllipse(x, y, size, size);
        else if (sweep > 0)
            canvas.DrawArc(x, y, size, size, 90, 90 - sweep, true, false);
    }
}
