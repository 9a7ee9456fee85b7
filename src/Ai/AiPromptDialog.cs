/*
 * Modal dialog that asks for a free-text instruction and returns it trimmed through Instruction.
 * Each constructor chains to the full one, which stores the texts, sets fixed window styling and
 * the icon, and passes BuildUi to DialogKit.BuildBeforeShow. BuildUi then lays the controls out
 * top to bottom with a running y offset and sizes the window to fit. The dialog starts TopMost,
 * and OnShown clears that and focuses the input. OnFormClosed releases the per-handle DPI entry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NoteMark.Util;

namespace NoteMark.Ai;

/// <summary>AI 后处理指令对话框。</summary>
public sealed class AiPromptDialog : Form
{
    private readonly string _caption;
    private readonly string _header;
    private readonly string _section;
    private readonly string _hint;
    private readonly string _initial;
    private readonly bool _multiline;
    private readonly TextBox _txtInstruction = new();
    private Button _btnOk = null!;
    private Button _btnCancel = null!;

    public AiPromptDialog()
        : this("NoteMark AI · 自定义指令", "AI · 自定义指令", "处理要求",
            "例如：把这段内容改成三条推文口吻；或：提取所有待办并按优先级排序。输出仍按 Markdown 解析。")
    { }

    public AiPromptDialog(string caption, string header, string section, string hint)
        : this(caption, header, section, hint, null, false) { }

    /// <summary>完整构造：initial 为输入框预填文本，multiline 启用更高的输入框。</summary>
    public AiPromptDialog(string caption, string header, string section, string hint, string? initial, bool multiline = false)
    {
        _caption = caption;
        _header = header;
        _section = section;
        _hint = hint;
        // A null initial becomes empty, so BuildUi's Length check skips prefilling.
        _initial = initial ?? "";
        _multiline = multiline;

        Text = caption;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        Font = DialogKit.FontBase;
        AutoScaleMode = AutoScaleMode.None;

        // If the embedded icon resource is missing, the form keeps its default icon.
        using var stream = GetType().Assembly.GetManifestResourceStream("NoteMark.Resources.NoteMark.ico");
        if (stream != null) Icon = new Icon(stream);

        // This only keeps the dialog above other windows when it first appears; OnShown turns it
        // off again.
        TopMost = true;
        DialogKit.BuildBeforeShow(this, BuildUi);
    }

    /// <summary>用户输入的指令（去首尾空白后）。</summary>
    public string Instruction => _txtInstruction.Text.Trim();

    /// <summary>把换行统一归一化为 LF 后再转为 CRLF。</summary>
    private static string ToCrlf(string? text)
    {
        // Null and empty both return "". Otherwise every line ending is reduced to LF first so no
        // ending is doubled, e.g. "a\r\nb\rc\n" becomes "a\r\nb\r\nc\r\n". A multiline TextBox
        // needs CRLF to show line breaks.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The handle is read before the base close runs, so ForgetDpi gets the same handle the DPI
        // entry was stored under.
        var h = Handle;
        base.OnFormClosed(e);
        DialogKit.ForgetDpi(h);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // 先释放 TopMost，再激活窗口并聚焦输入框
        BeginInvoke(new Action(() =>
        {
            TopMost = false;
            Activate();
            using var xlib = Chat.MonoXlib.Hold();   // Mono 的 X11 滚动须持 XlibLock，见 MonoXlib
            _txtInstruction.Select(_txtInstruction.TextLength, 0); // 光标置末尾，便于接改
            _txtInstruction.Focus();
        }));
    }

    // —— UI 搭建 ——

    private void BuildUi()
    {
        SuspendLayout();

        // The width is capped at 520 scaled pixels, or at the working area minus 24, whichever is
        // smaller.
        int width = Math.Min(DialogKit.Px(this, 520), DialogKit.WorkingArea(this).Width - DialogKit.Px(this, 24));
        int margin = DialogKit.Px(this, 20);
        int cw = width - margin * 2;

        Controls.Add(DialogKit.Header(this, width, _header));

        // Content starts 64+16 scaled pixels down, below the space left for the header.
        int y = DialogKit.Px(this, 64) + DialogKit.Px(this, 16);
        Controls.Add(DialogKit.Section(this, _section, margin, y));
        y += DialogKit.FontSection.Height + DialogKit.Px(this, 7);

        _txtInstruction.Font = DialogKit.FontInput;
        _txtInstruction.Multiline = true;
        _txtInstruction.ScrollBars = ScrollBars.Vertical;
        _txtInstruction.WordWrap = true;
        _txtInstruction.Location = new Point(margin, y);
        // Multiline mode only makes the box taller (132 vs 84 scaled pixels); the box always
        // accepts several lines.
        _txtInstruction.Size = new Size(cw, DialogKit.Px(this, _multiline ? 132 : 84));
        if (_initial.Length > 0) _txtInstruction.Text = ToCrlf(_initial);
        Controls.Add(_txtInstruction);
        y = _txtInstruction.Bottom + DialogKit.Px(this, 5);

        // The hint's wrapped height is measured at the content width so the label shows every line
        // and y moves past it.
        int tipHeight = DialogKit.TextHeight(_hint, DialogKit.FontBase, cw);
        var hintLabel = DialogKit.WrappedLabel(_hint, DialogKit.FontBase, DialogKit.TextGray, cw, tipHeight);
        hintLabel.Location = new Point(margin, y);
        Controls.Add(hintLabel);
        y += tipHeight + DialogKit.Px(this, 14);

        int btnH = DialogKit.Px(this, 34);
        int btnW = DialogKit.Px(this, 100);
        int cancelW = DialogKit.Px(this, 88);
        int gap = DialogKit.Px(this, 8);

        _btnOk = DialogKit.PrimaryButton("确定", new Size(btnW, btnH));
        _btnOk.DialogResult = DialogResult.OK;
        // The buttons are right-aligned. At scale 1: OK at 520-20-100=400, Cancel at 400-8-88=304.
        _btnOk.Location = new Point(width - margin - btnW, y);
        Controls.Add(_btnOk);

        _btnCancel = DialogKit.GhostButton("取消", new Size(cancelW, btnH));
        _btnCancel.DialogResult = DialogResult.Cancel;
        _btnCancel.Location = new Point(_btnOk.Left - gap - cancelW, y);
        Controls.Add(_btnCancel);

        // Enter triggers OK and Esc triggers Cancel, and each closes the dialog with its
        // DialogResult.
        AcceptButton = _btnOk;
        CancelButton = _btnCancel;

        // The client height ends one margin below the buttons.
        ClientSize = new Size(width, y + btnH + margin);
        DialogKit.FitToScreen(this);
        ResumeLayout();
    }
}
