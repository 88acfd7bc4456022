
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

    static bool stuck;

    /// <summary>
    /// The main windows a test opened; they are closed when it ends.
    /// </summary>
    public static readonly List<Form> Opened = [];

    /// <summary>
    /// Runs a test on the UI thread. A test that has not ended after five minutes fails, and so
    /// does every later one at once, as the UI thread no longer answers.
    /// </summary>
    public static async Task Run(Func<Task> body)
    {
        if (stuck) throw new InvalidOperationException("The UI thread has not answered since an earlier test.");
        var done = new TaskCompletionSource<bool>();
        Context.Value.Post(async _ =>
        {
            Exception? failure = null;
            try { await body(); }
            catch (Exception ex) { failure = ex; }
            // Closes what the test opened, as a user does (a window that is only disposed would keep
            // its timers), and what a failed test left open, which would stand in the way of the next.
            foreach (var form in Application.OpenForms.Cast<Form>().Concat(Opened).Distinct().ToList())
            {
                // Closing is refused while a job runs, which it stops.
                for (var tries = 0; tries < 100 && !form.IsDisposed && form.Visible; tries++) { form.Close(); await Task.Delay(100); }
                form.Dispose();
            }
            Opened.Clear();
            if (failure == null) done.SetResult(true); else done.SetException(failure);
        }, null);
        if (await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(5))) != done.Task)
        {
            stuck = true;
            throw new TimeoutException("The test did not end within five minutes.");
        }
        await done.Task;
    }

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().First(c => c.Text == text);

    /// <summary>
    /// Clicks a button as a user does, on its tab; tab names the tab page when buttons share a text.
    /// </summary>
    public static void Click(Control root, string text, string? tab = null)
    {
        var button = Find<Button>(tab == null ? root : Find<TabPage>(root, tab), text);
        for (Control control = button; control.Parent != null; control = control.Parent)
            if (control is TabPage page && control.Parent is TabControl tabs) tabs.SelectedTab = page;
        button.PerformClick();
    }

    public static async Task Until(Func<bool> condition, int seconds = 60)
    {
        for (var waited = 0; !condition(); waited += 100)
        {
            if (waited > seconds * 1000)
                throw new TimeoutException("The window did not reach the expected state. Open: " + string.Join(" | ", Application.OpenForms.Cast<Form>().Select(f =>
                    f.Text + (MessageText(f) is string text ? ": " + text : ""))));
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Waits for a (modal) form to open, checks it and closes it. Call it before the click that
    /// opens the form.
    /// </summary>
    public static async Task WhenOpen(Func<Form, bool> match, Func<Form, Task> check, int seconds = 60)
    {
        // Only a form that opens from now on: one closing from an earlier step may still be listed.
        var earlier = Application.OpenForms.Cast<Form>().ToList();
        bool Opened(Form f) => f.Visible && !earlier.Contains(f) && match(f);
        await Until(() => Application.OpenForms.Cast<Form>().Any(Opened), seconds);
        var form = Application.OpenForms.Cast<Form>().First(Opened);
        try { await check(form); }
        finally { if (!form.IsDisposed && form.Visible) form.Close(); }
    }

    public static Task WhenOpen<T>(Func<T, Task> check) where T : Form => WhenOpen(f => f is T, f => check((T)f));

    /// <summary>
    /// Waits for a message box with this caption, answers it and gives its text.
    /// </summary>
    public static async Task<string> MessageBox(string caption, DialogResult answer = DialogResult.OK, int seconds = 60)
    {
        var text = "";
        await WhenOpen(f => f.GetType().Name == "MessageBoxForm" && f.Text == caption, box =>
        {
            text = MessageText(box)!;
            box.DialogResult = answer;
            return Task.CompletedTask;
        }, seconds);
        return text;
    }

    /// <summary>
    /// The text of Mono's message box, or null for another form.
    /// </summary>
    static string? MessageText(Form form) =>
        form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(form) as string;

    public static T Private<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner);
}
