using Terminal.Gui.App;
using Terminal.Gui.Input;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;
using Xunit;

namespace OfficeTheGathering.Tests.Support;

/// <summary>
/// Runs a screen in a real IApplication with no terminal and plays a script into it: each step runs on
/// the UI loop, against the screen on top, and is tried again every tick until it reports done.
/// </summary>
internal sealed class Ui : IDisposable
{
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(30);
    private readonly Queue<(string Name, Func<View, bool> Step)> _steps = new();

    public IApplication App { get; } = Application.Create().Init("ansi");

    public Ui Then(string name, Func<View, bool> step)
    {
        _steps.Enqueue((name, step));
        return this;
    }

    /// <summary>Waits until the screen shows the text, in any view, title or list row.</summary>
    public Ui Expect(string text) => Then("vedere " + text, top => Find<View>(top, o => o.Text.Contains(text) || o.Title.Contains(text)
        || o is ListView { Source: { } rows } && rows.ToList().Cast<object>().Any(row => row.ToString()!.Contains(text))) is not null);

    /// <summary>Focuses the button and presses Enter on it.</summary>
    public Ui Press(string buttonText) => Then("premere " + buttonText, top =>
    {
        var button = Find<Button>(top, o => o.Text == buttonText && o.Enabled);
        if (button is null)
            return false;
        button.SetFocus();
        App.GetInputInjector().InjectKey(Key.Enter);
        return true;
    });

    public Ui Send(Key key) => Then("tasto " + key, _ =>
    {
        App.GetInputInjector().InjectKey(key);
        return true;
    });

    /// <summary>Types into the text field that follows the label and leaves it focused.</summary>
    public Ui Fill(string label, string text) => Then($"scrivere {text} in {label}", top =>
    {
        var views = All(top).ToList();
        var labelIndex = views.FindIndex(o => o is Label && o.Text.StartsWith(label));
        if (views.Skip(labelIndex + 1).OfType<TextField>().FirstOrDefault() is not { } field || labelIndex < 0)
            return false;
        field.Text = text;
        field.SetFocus();
        return true;
    });

    /// <summary>Moves the list or table on top to the row and leaves it focused.</summary>
    public Ui SelectRow<TView>(Func<TView, int> row) where TView : View => Then("scegliere una riga", top =>
    {
        if (Find<TView>(top, _ => true) is not { } view)
            return false;
        view.SetFocus();
        var injector = App.GetInputInjector();
        injector.InjectKey(Terminal.Gui.Input.Key.Home);
        for (var i = row(view); i > 0; i--)
            injector.InjectKey(Terminal.Gui.Input.Key.CursorDown);
        return true;
    });

    /// <summary>Plays the script while the screen runs; a step that never happens ends the run.</summary>
    public T Run<T>(Func<IApplication, T> screen)
    {
        var started = DateTime.UtcNow;
        App.AddTimeout(TimeSpan.FromMilliseconds(25), () =>
        {
            if (_steps.Count > 0 && App.TopRunnableView is { } top && _steps.Peek().Step(top))
                _steps.Dequeue();
            else if (_steps.Count > 0 && DateTime.UtcNow - started > Deadline)
                throw new TimeoutException("Passo non avvenuto: " + _steps.Peek().Name);
            return true;
        });
        var result = screen(App);
        Assert.Empty(_steps);
        return result;
    }

    public void Run(Action<IApplication> screen) => Run(app => { screen(app); return 0; });

    public static T? Find<T>(View root, Func<T, bool> match) where T : View => All(root).OfType<T>().FirstOrDefault(match);

    public static IEnumerable<View> All(View root)
    {
        yield return root;
        foreach (var view in root.SubViews.Concat(root.Padding?.View?.SubViews ?? []).SelectMany(All))
            yield return view;
    }

    public void Dispose() => App.Dispose();
}
