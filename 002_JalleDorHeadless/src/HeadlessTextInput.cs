/*
 * Records the input-method calls made on a window's text input and lets tests drive composition
 * and commit events into the focused client. The base-class overrides only update counters and
 * flags. The driver methods first require an open window and a focused client, and composing also
 * requires a client that is not a password field. IsComposing is tracked locally and reset on
 * client change, reset, commit and cancel.
 */
using JalleDor.Platform;

namespace JalleDor.Headless;

// 记录输入法调用的测试桩：
// IsImeEnabled 取当前客户端的 !Options.IsPassword，
// 客户端变更一律清组合。
public sealed class HeadlessTextInput : TextInputMethod
{
    private readonly HeadlessWindow _window;

    /// <summary>
    /// The window supplies the closed check and the fallback event sink used by DeliverText.
    /// </summary>
    internal HeadlessTextInput(HeadlessWindow window) => _window = window;

    // ---- 测试观察面 ----
    public bool IsComposing { get; private set; }
    public bool IsKeyboardShown { get; private set; }
    public bool IsImeEnabled => Client is { } c && !c.Options.IsPassword;
    public int StateChangedCount { get; private set; }
    public int ResetCount { get; private set; }
    public int ClientChangedCount { get; private set; }
    public Rect? LastCaretRect { get; private set; }

    // ---- 基类契约 ----
    protected override void OnClientChanged(ITextInputClient? oldClient, ITextInputClient? newClient)
    {
        ClientChangedCount++;
        IsComposing = false; // 客户端跳变：丢弃未定稿组合
        // Switching to another client keeps the keyboard flag; only losing the client hides it.
        if (newClient is null) IsKeyboardShown = false;
    }

    public override void NotifyStateChanged()
    {
        StateChangedCount++;
        // The caret rectangle is sampled when the notification arrives; with no client, the last
        // value is kept.
        if (Client is { } client) LastCaretRect = client.GetCaretRect();
    }

    public override void ResetComposition()
    {
        ResetCount++;
        IsComposing = false;
    }

    /// <summary>
    /// Calling Show with no client leaves the keyboard hidden.
    /// </summary>
    public override void Show() => IsKeyboardShown = Client is not null;

    public override void Hide() => IsKeyboardShown = false;

    // ---- 测试驱动：用平台会发出的事件序列驱动输入路径 ----
    // 密码框不允许输入法组合：调用方改走逐按文本路径（DeliverText）。
    private ITextInputClient RequireClient()
    {
        // The closed check comes first, so a closed window raises ObjectDisposedException even
        // when a client is set.
        if (_window.IsClosed) throw new ObjectDisposedException(nameof(HeadlessWindow));
        return Client ?? throw new InvalidOperationException("没有获得焦点的可编辑元素（TextInputMethod.Client 为 null）。");
    }

    private ITextInputClient RequireIme()
    {
        var client = RequireClient();
        if (client.Options.IsPassword) throw new InvalidOperationException("密码框关闭了输入法组合。");
        return client;
    }

    // 组合中事件（caret 默认置于 text 末尾）
    public void Compose(string text, int caret = -1)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        // Any negative caret means the end of the text, so Compose("abc") selects the range 3 to
        // 3.
        if (caret < 0) caret = text.Length;
        Compose(text, caret, caret);
    }

    public void Compose(string text, int selectionStart, int selectionEnd)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        var client = RequireIme();
        // Composing an empty string ends the composing state but is still forwarded to the client.
        IsComposing = text.Length > 0;
        client.SetComposition(text, new TextInputRange(selectionStart, selectionEnd));
    }

    public void CommitComposition(string text)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        var client = RequireClient(); // 定稿对密码框同样可用
        IsComposing = false;
        client.Commit(text);
    }

    public void CancelComposition()
    {
        var client = RequireClient();
        IsComposing = false;
        client.SetComposition(string.Empty, default); // 取消组合
    }

    public void ReplaceRange(TextInputRange range, string text)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        // Goes through RequireClient, so it also works on password fields and leaves IsComposing
        // unchanged.
        RequireClient().ReplaceRange(range, text);
    }

    // 逐按文本：有客户端时直接定稿，否则作为 text-input 事件送给窗口。
    internal void DeliverText(string text)
    {
        // Does not check whether the window is closed. With neither a client nor an event sink,
        // the text is dropped.
        if (Client is { } client) client.Commit(text);
        else _window.Events?.OnTextInput(text);
    }
}
