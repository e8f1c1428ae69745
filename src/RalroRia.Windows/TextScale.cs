using Microsoft.Win32;

namespace RalroRia.Windows;

/// <summary>The user's text size as a factor of the normal size (1.0 = 100%).</summary>
internal interface ITextScaleSource
{
    double Factor { get; }
    event Action? Changed;
}

/// <summary>Windows's "Text size" accessibility setting, read again whenever the user's preferences change.</summary>
internal sealed class SystemTextScaleSource : ITextScaleSource
{
    private SystemTextScaleSource()
    {
        Factor = Read();
        SystemEvents.UserPreferenceChanged += (_, _) =>
        {
            var factor = Read();
            if (factor == Factor) return;
            Factor = factor;
            Changed?.Invoke();
        };
    }

    public static ITextScaleSource Create() => new SystemTextScaleSource();
    public double Factor { get; private set; }
    public event Action? Changed;

    private static double Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility");
        return (key?.GetValue("TextScaleFactor") is int percent ? percent : 100) / 100.0;
    }
}

/// <summary>Applies the text scale to a window now, and again on its UI thread after each change.</summary>
internal sealed class TextScaleBinding : IDisposable
{
    private readonly Control control;
    private readonly ITextScaleSource source;
    private readonly Action<double> apply;

    public TextScaleBinding(Control control, ITextScaleSource source, Action<double> apply)
    {
        this.control = control; this.source = source; this.apply = apply;
        apply(source.Factor);
        source.Changed += OnChanged;
    }

    private void OnChanged()
    {
        if (control.IsDisposed) return;
        if (!control.InvokeRequired) { apply(source.Factor); return; }
        try { control.BeginInvoke(new Action(() => apply(source.Factor))); }
        catch (InvalidOperationException) { }
    }

    public void Dispose() => source.Changed -= OnChanged;
}
