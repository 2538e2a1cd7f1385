using System;
using System.Linq;
using System.Windows.Forms;

namespace PelroTec.Agent;

/// <summary>
/// Watches the clipboard from the UI thread and reports new text or file copies. What SetText and
/// SetFiles put there is not reported back.
/// </summary>
internal sealed class ClipboardWatcher
{
    private readonly Timer _timer = new() { Interval = 500 };
    private string? _last;

    public ClipboardWatcher()
    {
        _last = Read();
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    public event Action<string>? TextCopied;
    public event Action<string[]>? FilesCopied;

    public void SetText(string text)
    {
        _last = "T" + text;
        Clipboard.SetText(text);
    }

    public void SetFiles(string[] paths)
    {
        var list = new System.Collections.Specialized.StringCollection();
        list.AddRange(paths);
        _last = "F" + string.Join("|", paths);
        Clipboard.SetFileDropList(list);
    }

    private void Poll()
    {
        var now = Read();
        if (now == null || now == _last) return;
        _last = now;
        if (now[0] == 'T') TextCopied?.Invoke(now.Substring(1));
        else FilesCopied?.Invoke(now.Substring(1).Split('|'));
    }

    /// <summary>The clipboard as "T"+text or "F"+paths, or null; a busy clipboard reads as unchanged.</summary>
    private string? Read()
    {
        try
        {
            if (Clipboard.ContainsFileDropList()) return "F" + string.Join("|", Clipboard.GetFileDropList().Cast<string>());
            if (Clipboard.ContainsText()) return "T" + Clipboard.GetText();
            return null;
        }
        catch { return _last; }
    }
}
