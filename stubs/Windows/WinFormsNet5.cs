// Stand-in for parts of the .NET 5+ WinForms surface that .NET Framework 4.8 and Mono lack:
// TaskDialog (a small modal Form here), HighDpiMode with Application.SetHighDpiMode, and
// TextBox.PlaceholderText (a gray overlay label here). Extension members use C# 14 syntax.
using System.Collections.ObjectModel;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

/// <summary>Where a task dialog opens.</summary>
public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

/// <summary>DPI awareness modes of .NET 5+ WinForms.</summary>
public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

/// <summary>A button of a task dialog; the instance clicked is what ShowDialog returns.</summary>
public sealed class TaskDialogButton
{
    /// <summary>Creates a button.</summary>
    public TaskDialogButton(string? text, bool enabled = true, bool allowCloseDialog = true) =>
        (Text, Enabled, AllowCloseDialog) = (text, enabled, allowCloseDialog);

    /// <summary>Returned when the dialog is closed without a button.</summary>
    public static TaskDialogButton Cancel { get; } = new("Cancel");

    /// <summary>Button caption.</summary>
    public string? Text { get; set; }
    /// <summary>False greys the button out.</summary>
    public bool Enabled { get; set; }
    /// <summary>False keeps the dialog open when clicked.</summary>
    public bool AllowCloseDialog { get; set; }
}

/// <summary>Ordered buttons of a page; supports collection-initializer syntax.</summary>
public sealed class TaskDialogButtonCollection : Collection<TaskDialogButton>
{
}

/// <summary>Icon shown beside the dialog text.</summary>
public sealed class TaskDialogIcon
{
    private TaskDialogIcon(Icon? icon) => Icon = icon;

    /// <summary>No icon.</summary>
    public static readonly TaskDialogIcon None = new(null);
    /// <summary>Information icon.</summary>
    public static readonly TaskDialogIcon Information = new(SystemIcons.Information);
    /// <summary>Warning icon.</summary>
    public static readonly TaskDialogIcon Warning = new(SystemIcons.Warning);
    /// <summary>Error icon.</summary>
    public static readonly TaskDialogIcon Error = new(SystemIcons.Error);

    internal Icon? Icon { get; }
}

/// <summary>Content of a task dialog.</summary>
public sealed class TaskDialogPage
{
    /// <summary>Window title.</summary>
    public string? Caption { get; set; }
    /// <summary>Bold main instruction.</summary>
    public string? Heading { get; set; }
    /// <summary>Body text.</summary>
    public string? Text { get; set; }
    /// <summary>Buttons, left to right.</summary>
    public TaskDialogButtonCollection Buttons { get; } = new();
    /// <summary>Button that Enter clicks.</summary>
    public TaskDialogButton? DefaultButton { get; set; }
    /// <summary>Icon, if any.</summary>
    public TaskDialogIcon? Icon { get; set; }
}

/// <summary>Shows a <see cref="TaskDialogPage"/> as a modal window.</summary>
public static class TaskDialog
{
    /// <summary>Shows the page without an owner; returns the button clicked.</summary>
    public static TaskDialogButton ShowDialog(TaskDialogPage page,
        TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
        Show(null, page);

    /// <summary>Shows the page centered on <paramref name="owner"/>; returns the button clicked.</summary>
    public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page,
        TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
        Show(owner, page, startupLocation == TaskDialogStartupLocation.CenterOwner);

    private static TaskDialogButton Show(IWin32Window? owner, TaskDialogPage page, bool centerOwner = false)
    {
        const int pad = 14, textWidth = 380;
        using var form = new Form
        {
            Text = page.Caption ?? "",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            KeyPreview = true,
            StartPosition = owner != null && centerOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
        };
        var result = TaskDialogButton.Cancel;
        var x = pad;
        if (page.Icon?.Icon is { } icon)
        {
            form.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Bounds = new Rectangle(pad, pad, 32, 32) });
            x += 32 + 12;
        }

        var y = pad;
        foreach (var (text, bold) in new[] { (page.Heading, true), (page.Text, false) })
        {
            if (string.IsNullOrEmpty(text))
                continue;
            var font = bold ? new Font(form.Font.FontFamily, form.Font.Size + 2, FontStyle.Bold) : form.Font;
            var size = TextRenderer.MeasureText(text, font, new Size(textWidth, 0), TextFormatFlags.WordBreak);
            form.Controls.Add(new Label
            {
                Text = text,
                Font = font,
                AutoSize = false,
                Bounds = new Rectangle(x, y, textWidth, size.Height + 4),
            });
            y += size.Height + 4 + 8;
        }

        var bar = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Bottom,
            Height = 46,
            Padding = new Padding(pad - 4, 8, pad - 4, 8),
        };
        for (var i = page.Buttons.Count - 1; i >= 0; i--)
        {
            var button = page.Buttons[i];
            var control = new Button
            {
                Text = button.Text ?? "",
                Enabled = button.Enabled,
                Height = 28,
                Width = Math.Max(88, TextRenderer.MeasureText(button.Text ?? "", form.Font).Width + 24),
            };
            control.Click += (_, _) =>
            {
                if (!button.AllowCloseDialog)
                    return;
                result = button;
                form.DialogResult = DialogResult.OK;
            };
            bar.Controls.Add(control);
            if (ReferenceEquals(button, page.DefaultButton))
            {
                form.AcceptButton = control;
                form.Shown += (_, _) => control.Focus();
            }
        }

        form.Controls.Add(bar);
        form.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
                form.Close();
        };
        form.ClientSize = new Size(x + textWidth + pad, Math.Max(y, pad + 32 + 8) + bar.Height);
        if (owner is null)
            form.ShowDialog();
        else
            form.ShowDialog(owner);
        return result;
    }
}

/// <summary>Members that .NET 5+ WinForms adds to existing types.</summary>
public static class WinFormsNet5Extensions
{
    private static readonly ConditionalWeakTable<TextBox, Label> Cues = new();

    extension(Application)
    {
        /// <summary>The DPI mode cannot be changed once the process runs here; always false.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(TextBox box)
    {
        /// <summary>Gray hint shown while the box is empty and unfocused; "" removes it.</summary>
        public string PlaceholderText
        {
            get => Cues.TryGetValue(box, out var cue) ? cue.Text : "";
            set => SetCue(box, value ?? "");
        }
    }

    private static void SetCue(TextBox box, string text)
    {
        if (Cues.TryGetValue(box, out var cue))
        {
            if (text.Length > 0)
            {
                cue.Text = text;
                return;
            }
            Cues.Remove(box);
            box.TextChanged -= Refresh;
            box.GotFocus -= Refresh;
            box.LostFocus -= Refresh;
            box.Resize -= Refresh;
            box.BackColorChanged -= Refresh;
            box.Controls.Remove(cue);
            cue.Dispose();
            return;
        }

        if (text.Length == 0)
            return;
        cue = new Label { Text = text, AutoSize = false, Cursor = Cursors.IBeam, Padding = Padding.Empty, ForeColor = Color.Gray };
        cue.MouseDown += (_, _) => box.Focus();
        Cues.Add(box, cue);
        box.Controls.Add(cue);
        box.TextChanged += Refresh;
        box.GotFocus += Refresh;
        box.LostFocus += Refresh;
        box.Resize += Refresh;
        box.BackColorChanged += Refresh;
        Refresh(box, EventArgs.Empty);
    }

    private static void Refresh(object? sender, EventArgs e)
    {
        if (sender is not TextBox box || !Cues.TryGetValue(box, out var cue))
            return;
        cue.Bounds = box.ClientRectangle;
        cue.BackColor = box.BackColor;
        cue.Font = box.Font;
        cue.Visible = box.TextLength == 0 && !box.Focused;
    }
}
