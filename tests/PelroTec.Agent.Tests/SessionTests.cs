using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelroTec.Agent.Tests;

public sealed class SessionTests : IDisposable
{
    private readonly Server _s = new();
    private readonly Ui _ui;

    public SessionTests()
    {
        _ui = new Ui(_s);
        _ui.Ready();
    }

    private string Id => _ui.ConnectId!;
    private SessionPanel Panel => _ui.Get<SessionPanel>("_panel");
    private T PanelField<T>(string field) => Helpers.Field<T>(Panel, field);

    private void Approve()
    {
        _ui.Consent(_s, true);
        _ui.Until(() => _ui.Get<SessionPanel?>("_panel") != null && _ui.Get<ShareBanner?>("_banner")?.Visible == true);
    }

    private void Send(object message) => _s.Op($"op/rooms/{Id}/send", message);

    [Fact]
    public void Link_JoinsRoomOrShowsItsError()
    {
        var room = _s.Op("op/links");
        using (var ui = new Ui(_s, (string)room["link"]!))
        {
            ui.Until(() => ui.Status == "Bağlı. Personel bağlantısı bekleniyor.");
            _s.Op($"op/rooms/{room["ticket"]}/end", new { message = "Bitti" });
            ui.Until(() => ui.Get<Label>("_doneText").Text == "Bitti");
        }
        var ended = (string)_s.Op("op/links")["ticket"]!;
        _s.Op($"op/rooms/{ended}/end");
        foreach (var (l, status) in new[]
        {
            ("destek://yanlis", "Destek bağlantısı geçersiz; bağlantıyı kontrol edin."),
            (_s.Url + "join/uydurma", "Bağlantı geçersiz veya süresi dolmuş."), (_s.Url + "join/" + ended, "Destek oturumu kapanmış.")
        })
        {
            using var ui = new Ui(_s, l);
            ui.Until(() => ui.Status == status);
        }
    }

    [Fact]
    public void Consent_ShowsWhoAsks_DenyOpensNothing_AllowOpensPanel()
    {
        FormTests.Fill(_ui, "Ali Veli", "0532 123 45 67");
        _ui.Until(() => _ui.Get<Label>("_doneText").Text.StartsWith("Talep No"));
        var text = _ui.Consent(_s, false);
        Assert.Contains("Ayşe (Destek Uzmanı)", text);
        Assert.Contains("Talep No: 1001", text);
        Helpers.Until(() => _s.Room(Id)["operators"]![0]!["state"]!.ToString() == "denied");
        Assert.Null(_ui.Get<SessionPanel?>("_panel"));
        Approve();
    }

    [Fact]
    public void Sharing_SendsMonitorPictureAndStatsToDetails()
    {
        _ui.Do(() => Helpers.Click(_ui.Get<LinkLabel>("_detailsLink")));
        var details = _ui.Open<DetailsForm>();
        Assert.Contains("Sunucuya bağlanıldı.", _ui.Do(() => Helpers.Field<TextBox>(details, "_log").Text));
        Assert.Equal("Bağlantı ID: " + UiKit.FormatId(Id), _ui.Do(() => Helpers.Field<Label>(details, "_header").Text));
        Approve();
        _ui.Until(() => Helpers.Field<Label>(details, "_stats").Text.Contains(" kare · "), 10);
        var jpeg = new HttpClient().GetByteArrayAsync($"{_s.Url}op/rooms/{Id}/screen").Result;
        Assert.Equal([0xFF, 0xD8], jpeg.Take(2));
    }

    [Fact]
    public void Chat_GoesBothWays()
    {
        Approve();
        Send(new { type = "chat", from = "Ayşe", text = "Merhaba" });
        _ui.Until(() => PanelField<TextBox>("_chat").Text.Contains("Ayşe: Merhaba"));
        _ui.Do(() => { PanelField<TextBox>("_input").Text = "Selam"; PanelField<TextBox>("_input").Parent.Controls.OfType<Button>().Single().PerformClick(); });
        Assert.Contains("Siz: Selam", _ui.Do(() => PanelField<TextBox>("_chat").Text));
        Helpers.Until(() => _s.Room(Id)["chat"]!.Any(c => (string?)c == "Selam"));
    }

    [Fact]
    public void ClipboardAndFiles_GoBothWays()
    {
        Approve();
        Send(new { type = "clipboard", text = "personelden" });
        _ui.Until(() => Clipboard.GetText() == "personelden");
        Send(new { type = "files", files = new[] { new { name = "not.txt", data = Convert.ToBase64String([1, 2, 3]) } } });
        var dropped = Path.Combine(PeerSession.FileDropDir, "not.txt");
        _ui.Until(() => File.Exists(dropped) && Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList()[0] == dropped);
        Assert.Empty(_s.Room(Id)["files"]!);
        _ui.Do(() => Clipboard.SetText("buradan"));
        Helpers.Until(() => _s.Room(Id)["clipboard"]!.Any(c => (string?)c == "buradan"));
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[5]);
        _ui.Do(() => Clipboard.SetFileDropList([file]));
        Helpers.Until(() => _s.Room(Id)["files"]!.Any(f => (string?)f["name"] == Path.GetFileName(file) && (int)f["size"]! == 5));
    }

    [Fact]
    public void StaffList_DrivesBannerAndPanel()
    {
        Approve();
        var op = (string)_s.Room(Id)["operators"]![0]!["id"]!;
        _ui.Until(() => PanelField<Label>("_operators").Text == "● Ayşe - Destek Uzmanı");
        _s.Op($"op/rooms/{Id}/presence", new { operatorId = op, online = false });
        _ui.Until(() => !_ui.Get<ShareBanner>("_banner").Visible && PanelField<Label>("_operators").Text.StartsWith("○"));
        _s.Op($"op/rooms/{Id}/presence", new { operatorId = op, online = true });
        _ui.Until(() => _ui.Get<ShareBanner>("_banner").Visible);
        _s.Op($"op/rooms/{Id}/presence", new { operatorId = op, left = true });
        _ui.Until(() => _ui.Get<SessionPanel?>("_panel") == null && _ui.Status.StartsWith("Personel bağlantıyı kapattı"));
        _s.Op($"op/rooms/{Id}/presence", new { operatorId = op, left = false });
        _ui.Until(() => _ui.Get<SessionPanel?>("_panel") != null);
        Assert.Null(_ui.Open<ConsentForm>());
    }

    [Fact]
    public void InputLock_ShowsWhoLocked()
    {
        Approve();
        Send(new { type = "inputBlock", on = true, by = "Ayşe" });
        _ui.Until(() => PanelField<Label>("_lock").Visible && PanelField<Label>("_lock").Text.Contains("Ayşe"));
        Send(new { type = "inputBlock", on = false });
        _ui.Until(() => !PanelField<Label>("_lock").Visible);
    }

    [Fact]
    public void EndButton_EndsRoomAndOpensNewSession()
    {
        FormTests.Fill(_ui, "Ali Veli", "0532 123 45 67");
        Approve();
        var old = Id;
        _ui.Do(() => Panel.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text == "Desteği sonlandır").PerformClick());
        _ui.Until(() => _ui.Get<SessionPanel?>("_panel") == null && _ui.Status == "Destek oturumu sonlandırıldı.");
        Assert.True((bool)_s.Room(old)["ended"]!);
        Assert.Equal("", _ui.Do(() => _ui.Inputs[0].Input.Text));
        _ui.Ready();
        Assert.NotEqual(old, Id);
    }

    [Fact]
    public void LostConnection_ReconnectsAutomaticallyThenByLink()
    {
        _s.Op($"op/rooms/{Id}/drop", new { seconds = 1 });
        _ui.Until(() => _ui.Status == "Bağlantı koptu; yeniden bağlanılıyor...");
        _ui.Until(() => _ui.Status == "Bağlantı için hazır (güvenli bağlantı)");
        _s.Op($"op/rooms/{Id}/drop", new { seconds = 8 });
        _ui.Until(() => _ui.Get<LinkLabel>("_reconnect").Visible && _ui.Status == "Bağlantı kurulamadı.");
        System.Threading.Thread.Sleep(3000);
        _ui.Do(() => Helpers.Click(_ui.Get<LinkLabel>("_reconnect")));
        _ui.Until(() => _ui.Status == "Bağlantı için hazır (güvenli bağlantı)");
    }

    [Fact]
    public void Closing_EndsOpenSessionFirst()
    {
        Approve();
        var id = Id;
        _ui.Dispose();
        Assert.True((bool)_s.Room(id)["ended"]!);
    }

    public void Dispose()
    {
        _ui.Dispose();
        _s.Dispose();
    }
}
