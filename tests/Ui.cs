using System.Windows.Forms;

namespace RenteVel.Tests;

/// <summary>
/// Runs test bodies on one WinForms UI thread with a live message loop, and finds controls by
/// their text as a user does.
/// </summary>
internal static class Ui
{
    static readonly Lazy<SynchronizationContext> Context = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    public static Task Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Context.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        return done.Task;
    }

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().First(c => c.Text == text);

    /// <summary>
    /// Clicks a button as a user does, on its tab.
    /// </summary>
    public static void Click(Control root, string text)
    {
        var button = Find<Button>(root, text);
        if (All(root).OfType<TabControl>().FirstOrDefault() is { } tabs && tabs.TabPages.Cast<TabPage>().FirstOrDefault(p => All(p).Contains(button)) is { } page)
            tabs.SelectedTab = page;
        button.PerformClick();
    }

    public static async Task Until(Func<bool> condition, int seconds = 60)
    {
        for (var waited = 0; !condition(); waited += 100)
        {
            if (waited > seconds * 1000) throw new TimeoutException("The window did not reach the expected state.");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Waits for a (modal) form to open, checks it and closes it.
    /// </summary>
    public static async Task WhenOpen<T>(Func<T, Task> check) where T : Form
    {
        await Until(() => Application.OpenForms.OfType<T>().Any(f => f.Visible));
        var form = Application.OpenForms.OfType<T>().First();
        try { await check(form); }
        finally { form.Close(); }
    }
}
