// Stand-in for the Xamarin.Forms renderers: a text screen. Whenever what is shown changes (page, texts, values,
// alert) and on `show`, it prints the shown page (and any open alert) as an
// indented tree of texts and values, numbering what can be touched, and runs the commands
// tap N, text N <value>, pick N <item>, toggle N, date N <yyyy-mm-dd>, answer <button>, back, show, quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class TextScreen
    {
        sealed class Alert
        {
            public string Title, Message;
            public string[] Buttons;
            public Action<string> Complete;
        }

        static readonly object gate = new object();
        static readonly List<Alert> alerts = new List<Alert>();
        static readonly List<object> touchables = new List<object>();
        static readonly List<string> messages = new List<string>();
        static readonly List<Exception> errors = new List<Exception>();
        static string lastPrinted;
        static bool ranSinceRender;
        static bool running, stop;
        static long lastActivity;
        /// <summary>
        /// The screen is a fixed 1080 by 1920 unless ScreenSize is set, whereas on a device
        /// Xamarin.Forms takes the size from the real display.
        /// </summary>
        static Size size = new Size(1080, 1920);

        // Where page changes, toasts and errors are printed (set by Run; tests may set it or leave it null).
        public static TextWriter Output { get; set; }

        // How long the main queue must stay empty before the next scripted command is given (ms).
        public static int QuietMilliseconds = 300;

        // If set, alerts are answered at once with the button text it returns (null: wait for `answer`).
        public static Func<string, string, string[], string> AlertAnswerer { get; set; }

        public static IList<string> Messages { get { lock (gate) return messages.ToList(); } }
        public static IList<Exception> Errors { get { lock (gate) return errors.ToList(); } }

        public static Size ScreenSize
        {
            get { return size; }
            set { size = value; LayoutScheduler.Schedule(); }
        }

        internal static VisualElement ShownRoot
        {
            get
            {
                var top = NavigationImpl.Modals.LastOrDefault();
                if (top != null)
                    return top;
                var app = Application.Current;
                return app == null ? null : app.MainPage;
            }
        }

        static Page ShownPage
        {
            get
            {
                Page page = ShownRoot as Page;
                while (page is NavigationPage && ((NavigationPage)page).CurrentPage != null)
                    page = ((NavigationPage)page).CurrentPage;
                return page;
            }
        }

        internal static void ShownPageMayHaveChanged()
        {
            LayoutScheduler.Schedule();
        }

        internal static void LayoutShown()
        {
            var root = ShownRoot;
            if (root == null)
                return;
            if (root.Width != size.Width || root.Height != size.Height)
                root.Arrange(new Rectangle(0, 0, size.Width, size.Height));
            LayoutScheduler.Relayout(root);
        }

        internal static void ReportError(Exception ex)
        {
            lock (gate)
                errors.Add(ex);
            Print("error: " + ex);
        }

        static void Print(string text)
        {
            lock (gate)
            {
                if (Output != null)
                {
                    Output.WriteLine(text);
                    Output.Flush();
                }
            }
        }

        // A toast: one line on the screen.
        public static void ShowMessage(string message)
        {
            lock (gate)
                messages.Add(message);
            Print("toast: " + message);
        }

        internal static Task<bool> OpenAlert(string title, string message, string accept, string cancel)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var buttons = new[] { accept, cancel }.Where(b => b != null).ToArray();
            Open(title, message, buttons, answer => tcs.TrySetResult(accept != null && answer == accept));
            return tcs.Task;
        }

        internal static Task<string> OpenActionSheet(string title, string cancel, string destruction, string[] buttons)
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var all = (buttons ?? new string[0]).Concat(new[] { destruction, cancel }).Where(b => b != null).ToArray();
            Open(title, null, all, answer => tcs.TrySetResult(answer));
            return tcs.Task;
        }

        static void Open(string title, string message, string[] buttons, Action<string> complete)
        {
            var answerer = AlertAnswerer;
            var auto = answerer == null ? null : answerer(title, message, buttons);
            if (auto != null)
            {
                complete(auto);
                return;
            }
            lock (gate)
                alerts.Add(new Alert { Title = title, Message = message, Buttons = buttons, Complete = complete });
            Device.BeginInvokeOnMainThread(() => { });
        }

        static bool HasAlert { get { lock (gate) return alerts.Count > 0; } }

        // Runs the screen: the calling thread becomes the main thread; commands come from `input` until quit or its end.
        public static void Run(TextReader input, TextWriter output)
        {
            Output = output;
            Device.SetMainThread();
            running = true;
            stop = false;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    var command = line.Trim();
                    if (command.Length == 0)
                        continue;
                    WaitQuiet(command);
                    Interlocked.Exchange(ref lastActivity, DateTime.UtcNow.Ticks);
                    Device.BeginInvokeOnMainThread(() => RunCommand(command, true));
                    if (command == "quit")
                        return;
                }
                WaitQuiet("");
                Device.BeginInvokeOnMainThread(() => stop = true);
            });
            reader.IsBackground = true;
            reader.Start();
            LayoutShown();
            PrintIfChanged(true);
            while (!stop)
            {
                if (Device.RunNext(50))
                {
                    Interlocked.Exchange(ref lastActivity, DateTime.UtcNow.Ticks);
                    ranSinceRender = true;
                    continue;
                }
                if (ranSinceRender)
                    PrintIfChanged(false);
            }
            running = false;
        }

        static bool Quiet
        {
            get { return new TimeSpan(DateTime.UtcNow.Ticks - Interlocked.Read(ref lastActivity)).TotalMilliseconds >= QuietMilliseconds; }
        }

        static void WaitQuiet(string command)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline && (!Quiet || (command.StartsWith("answer", StringComparison.Ordinal) && !HasAlert)))
                Thread.Sleep(20);
        }

        static void PrintIfChanged(bool force)
        {
            ranSinceRender = false;
            // reprinted when the page, its touchable elements or the alert change, not for each changed value
            var text = Render();
            var shape = string.Join("\n", text.Split('\n').Where(q => Regex.IsMatch(q, @"^\s*(\[\d+\]|===|!!)")));
            if (force || shape != lastPrinted)
            {
                lastPrinted = shape;
                Print(text);
            }
        }

        // Pumps the main-thread queue on the calling thread (which becomes the main thread) until it stays empty.
        public static void WaitIdle(int quietMilliseconds = 200, int timeoutMilliseconds = 20000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            if (running && !Device.IsMainThread)
            {
                while (!Quiet && DateTime.UtcNow < deadline)
                    Thread.Sleep(10);
                return;
            }
            if (!Device.HasMainThread)
                Device.SetMainThread();
            var last = DateTime.UtcNow;
            while (DateTime.UtcNow < deadline)
            {
                if (Device.RunNext(10))
                    last = DateTime.UtcNow;
                else if ((DateTime.UtcNow - last).TotalMilliseconds >= quietMilliseconds)
                    break;
            }
        }

        // For tests: runs one command as if typed, waits until the app is idle, and returns the screen text.
        public static string Execute(string command)
        {
            WaitIdle();
            if (command.Trim().StartsWith("answer", StringComparison.Ordinal))
            {
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while (!HasAlert && DateTime.UtcNow < deadline)
                    Device.RunNext(10);
            }
            var result = RunCommand(command.Trim(), false);
            WaitIdle();
            return result ?? Render();
        }

        static string RunCommand(string command, bool print)
        {
            var m = Regex.Match(command, @"^(\w+)(?:\s+(\d+))?(?:\s+(.*))?$");
            var verb = m.Groups[1].Value;
            int n = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            var arg = m.Groups[3].Success ? m.Groups[3].Value.Trim() : null;
            object target = n > 0 && n <= touchables.Count ? touchables[n - 1] : null;
            string result = null;
            switch (verb)
            {
                case "show":
                    result = Render();
                    if (print)
                        Print(result);
                    return result;
                case "quit":
                    stop = true;
                    return "";
                case "answer":
                    result = Answer(command.Length > 6 ? command.Substring(6).Trim() : "");
                    break;
                case "back":
                    Back();
                    break;
                case "tap":
                    result = Tap(target);
                    break;
                case "text":
                    var entry = target as Entry;
                    // An editor gets its whole text in one change, with no focus, per-key or
                    // completion events, unlike typing on a device or the entry branch below.
                    if (entry == null && target is Editor)
                        ((Editor)target).Text = arg ?? "";
                    else if (entry == null)
                        result = "no entry " + n;
                    else
                    {
                        // typed as on the phone's keyboard: the old text cleared, then one change per key
                        entry.Focus();
                        if (!string.IsNullOrEmpty(entry.Text))
                            entry.Text = "";
                        for (int i = 1; i <= (arg ?? "").Length; i++)
                            entry.Text = arg.Substring(0, i);
                        entry.SendCompleted();
                        entry.Unfocus();
                    }
                    break;
                case "pick":
                    var picker = target as Picker;
                    if (picker == null)
                        result = "no picker " + n;
                    else
                    {
                        int index = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => string.Equals(i, arg, StringComparison.OrdinalIgnoreCase)));
                        if (index < 0)
                            result = "no item " + arg + " in picker " + n;
                        else
                        {
                            // as Android's picker dialog: focused while open, unfocused when closed
                            picker.Focus();
                            picker.SelectedIndex = index;
                            picker.Unfocus();
                        }
                    }
                    break;
                case "toggle":
                    var sw = target as Switch;
                    if (sw == null)
                        result = "no switch " + n;
                    else
                        sw.IsToggled = !sw.IsToggled;
                    break;
                case "date":
                    var dp = target as DatePicker;
                    DateTime date;
                    if (dp == null || !DateTime.TryParseExact(arg, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                        result = "no date picker " + n + " or bad date";
                    else
                        dp.Date = date;
                    break;
                default:
                    result = "unknown command: " + command;
                    break;
            }
            if (result != null && print)
                Print(result);
            return result;
        }

        static string Answer(string text)
        {
            Alert alert;
            lock (gate)
                alert = alerts.FirstOrDefault();
            if (alert == null)
                return "no alert open";
            var button = alert.Buttons.FirstOrDefault(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase));
            if (button == null)
                return "no button " + text;
            lock (gate)
                alerts.Remove(alert);
            alert.Complete(button);
            return null;
        }

        static void Back()
        {
            Alert alert;
            lock (gate)
                alert = alerts.FirstOrDefault();
            if (alert != null)
            {
                Answer(alert.Buttons.Last());
                return;
            }
            var top = NavigationImpl.Modals.LastOrDefault();
            if (top != null)
            {
                if (!top.SendBackButtonPressed())
                    top.Navigation.PopModalAsync();
                return;
            }
            var root = ShownRoot as Page;
            if (root != null)
                root.SendBackButtonPressed();
        }

        static string Tap(object target)
        {
            var cell = target as Cell;
            if (cell != null)
            {
                var list = cell.Parent as ListView;
                if (list != null)
                    list.NotifyRowTapped(cell);
                else
                    cell.OnTapped();
                return null;
            }
            var button = target as Button;
            if (button != null)
            {
                button.SendClicked();
                return null;
            }
            var view = target as View;
            if (view == null)
                return "nothing to tap";
            var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            if (taps.Count == 0)
                view.Focus();
            foreach (var t in taps)
                t.SendTapped(view);
            return null;
        }

        // The screen text: title, tree of visible elements, open alert.
        public static string Render()
        {
            if (running && !Device.IsMainThread)
            {
                string text = null;
                using (var done = new ManualResetEventSlim())
                {
                    Device.BeginInvokeOnMainThread(() => { try { text = Render(); } finally { done.Set(); } });
                    done.Wait();
                }
                return text;
            }
            touchables.Clear();
            var sb = new StringBuilder();
            var page = ShownPage;
            sb.AppendLine("=== " + (page == null ? "(no page)" : page.Title ?? page.GetType().Name) + " ===");
            var root = ShownRoot;
            if (page != null)
                Walk(page, 1, sb, true, root != null && root.Width > 0);
            Alert alert;
            lock (gate)
                alert = alerts.FirstOrDefault();
            if (alert != null)
            {
                sb.AppendLine("!! " + alert.Title + (alert.Message != null ? ": " + alert.Message : ""));
                sb.AppendLine("!! " + string.Join(" ", alert.Buttons.Select(b => "[" + b + "]")));
            }
            return sb.ToString();
        }

        static void Line(StringBuilder sb, int depth, string text, object touchable)
        {
            sb.Append(new string(' ', depth * 2));
            if (touchable != null)
            {
                touchables.Add(touchable);
                sb.Append("[" + touchables.Count + "] ");
            }
            sb.AppendLine(text);
        }

        static string Text(string s)
        {
            if (s == null)
                return "";
            var t = new StringBuilder();
            foreach (var c in s)
            {
                if (c >= '\uE000' && c <= '\uF8FF')
                    t.Append("<icon " + ((int)c).ToString("X4") + ">");
                else
                    t.Append(c == '\n' || c == '\r' ? ' ' : c);
            }
            return t.ToString();
        }

        static void Walk(Element e, int depth, StringBuilder sb, bool enabled, bool laidOut)
        {
            var ve = e as VisualElement;
            if (ve != null)
            {
                if (!ve.IsVisible || (laidOut && (ve.Width <= 0 || ve.Height <= 0)))
                    return;
                enabled = enabled && ve.IsEnabled;
            }
            string off = enabled ? "" : " (disabled)";
            var view = e as View;
            bool tappable = view != null && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
            if (e is Label)
            {
                var text = ((Label)e).Text;
                if (!string.IsNullOrEmpty(text))
                    Line(sb, depth, "label: " + Text(text), tappable ? e : null);
                return;
            }
            if (e is Button)
            {
                Line(sb, depth, "button: " + Text(((Button)e).Text) + off, e);
                return;
            }
            if (e is Entry)
            {
                var entry = (Entry)e;
                var text = string.IsNullOrEmpty(entry.Text) ? "(" + entry.Placeholder + ")" : entry.IsPassword ? new string('*', entry.Text.Length) : entry.Text;
                Line(sb, depth, "entry: " + text + off, e);
                return;
            }
            if (e is Editor)
            {
                Line(sb, depth, "editor: " + ((Editor)e).Text + off, e);
                return;
            }
            if (e is Picker)
            {
                var p = (Picker)e;
                var item = p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "-";
                Line(sb, depth, "picker: " + item + " {" + string.Join(" | ", p.Items) + "}" + off, e);
                return;
            }
            if (e is DatePicker)
            {
                Line(sb, depth, "date: " + ((DatePicker)e).Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + off, e);
                return;
            }
            if (e is Switch)
            {
                Line(sb, depth, "switch: " + (((Switch)e).IsToggled ? "on" : "off") + off, e);
                return;
            }
            if (e is Image)
            {
                var source = ((Image)e).Source;
                // a menu or page icon is named by its own title or its page's
                var page = e.GetType().GetProperty("Page")?.GetValue(e);
                var title = (page ?? e).GetType().GetProperty("Title")?.GetValue(page ?? e) as string;
                Line(sb, depth, "image: " + (!string.IsNullOrEmpty(title) ? title : source == null ? "-" : source.Name), tappable ? e : null);
                return;
            }
            if (e is ActivityIndicator)
            {
                if (((ActivityIndicator)e).IsRunning)
                    Line(sb, depth, "(busy)", null);
                return;
            }
            if (e is ProgressBar)
            {
                Line(sb, depth, "progress: " + Math.Round(((ProgressBar)e).Progress * 100) + "%", null);
                return;
            }
            if (e is WebView)
            {
                var source = ((WebView)e).Source;
                var html = source as HtmlWebViewSource;
                var text = html != null ? Regex.Replace(Regex.Replace(html.Html ?? "", "<[^>]*>", " "), @"\s+", " ").Trim()
                    : source is UrlWebViewSource ? ((UrlWebViewSource)source).Url : "-";
                Line(sb, depth, "web: " + text, null);
                return;
            }
            var plot = e as OxyPlot.Xamarin.Forms.PlotView;
            if (plot != null)
            {
                foreach (var line in plot.Describe())
                    Line(sb, depth + (line.StartsWith("plot", StringComparison.Ordinal) ? 0 : 1), line, null);
                return;
            }
            if (e is Cell)
            {
                var text = e is TextCell ? ": " + ((TextCell)e).Text : "";
                Line(sb, depth, "row" + text, e);
                depth++;
            }
            else if (tappable)
            {
                Line(sb, depth, "tap:", e);
                depth++;
            }
            IEnumerable<Element> children = e.LogicalChildren;
            var nav = e as NavigationPage;
            if (nav != null)
                children = nav.CurrentPage == null ? new Element[0] : new Element[] { nav.CurrentPage };
            foreach (var c in children.ToList())
                Walk(c, depth, sb, enabled, laidOut);
        }
    }
}
