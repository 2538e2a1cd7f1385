using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PelroTec.Agent.Tests;

public sealed class FormTests
{
    [Fact]
    public void Start_ShowsSettingsFieldsAndGroupedConnectionId()
    {
        using var s = new Server();
        using var ui = new Ui(s);
        ui.Ready();
        Assert.Equal(5, ui.Def.Fields.Length);
        Assert.Equal(ui.Def.Fields.Select(f => f.Label), ui.Inputs.Select(i => i.Def.Label));
        Assert.Matches(@"^\d{3} \d{3} \d{3}$", ui.Do(() => ui.Get<Label>("_idText").Text));
        Assert.Equal(ui.ConnectId, ui.Do(() => ui.Get<Label>("_idText").Text).Replace(" ", ""));
        Assert.Equal("Bağlantı için hazır (güvenli bağlantı)", ui.Status);
        Assert.True(ui.Do(() => ui.Get<Button>("_submit").Enabled));
    }

    [Theory]
    [InlineData("Text", true, "", "Alan alanı zorunludur.")]
    [InlineData("Text", false, "", null)]
    [InlineData("Text", false, "123456789012345678901", "Alan en fazla 20 karakter olabilir.")]
    [InlineData("Phone", false, "(532) 123", "Alan için en az 10 haneli bir numara girin.")]
    [InlineData("Phone", false, "+90 532 123 45", null)]
    [InlineData("Number", false, "12a", "Alan yalnız rakam içermelidir.")]
    [InlineData("Select", false, "Yok", "Alan için listeden bir seçim yapın.")]
    [InlineData("Select", true, "Arıza", null)]
    public void Validate_GivesEachRuleItsMessage(string kind, bool required, string value, string? error)
    {
        var f = new FieldDef { Label = "Alan", Kind = (FieldKind)Enum.Parse(typeof(FieldKind), kind), Required = required, MaxLength = 20, Options = ["Arıza"] };
        Assert.Equal(error, SupportFormDefinition.Validate(f, value));
    }

    [Fact]
    public void CopyButton_PutsConnectionIdOnClipboard()
    {
        using var s = new Server();
        using var ui = new Ui(s);
        ui.Ready();
        ui.Do(() => ui.Get<Button>("_copyId").PerformClick());
        Assert.Equal(ui.ConnectId, ui.Do(() => Clipboard.GetText()));
        Assert.Equal("Bağlantı ID kopyalandı.", ui.Status);
    }

    [Fact]
    public void Form_FiltersValidatesSubmitsEditsResubmitsAndClears()
    {
        using var s = new Server();
        using var ui = new Ui(s);
        ui.Ready();
        var inputs = ui.Inputs.Select(i => i.Input).ToArray();
        var error = ui.Get<Label>("_formError");
        bool Blocked(Control c, char ch) { var e = new KeyPressEventArgs(ch); ui.Do(() => Helpers.Raise(c, "OnKeyPress", e)); return e.Handled; }
        Assert.Equal([false, false, true, true], new[] { Blocked(inputs[1], '('), Blocked(inputs[2], '7'), Blocked(inputs[1], 'a'), Blocked(inputs[2], ' ') });

        ui.Do(() => ui.Get<Button>("_submit").PerformClick());
        ui.Until(() => error.Text == "Ad Soyad alanı zorunludur." && inputs[0].Focused);
        Fill(ui, "Ali Veli", "0532 12");
        ui.Until(() => error.Text == "Telefon için en az 10 haneli bir numara girin." && inputs[1].Focused);
        Fill(ui, "Ali Veli", "0532 123 45 67");
        ui.Until(() => ui.Get<Label>("_doneText").Text.StartsWith("Talep No: 1001") && !inputs[0].Visible);
        Assert.Equal("Arıza", (string)s.Room(ui.ConnectId!)["answers"]![2]!["value"]!);

        ui.Do(() => Helpers.Click(ui.Get<TableLayoutPanel>("_doneHost").Controls.OfType<LinkLabel>().Single()));
        ui.Until(() => inputs[0].Visible);
        ui.Do(() => ui.Get<Button>("_cancel").PerformClick());
        Assert.All(inputs, i => Assert.Equal("", ui.Do(() => i.Text)));
        Fill(ui, "Ali Can", "0532 123 45 67");
        ui.Until(() => (string)s.Room(ui.ConnectId!)["answers"]![0]!["value"]! == "Ali Can");
        Assert.Equal("1001", (string)s.Room(ui.ConnectId!)["requestNo"]!);
    }

    [Fact]
    public void Form_NeedsOneFieldAndReportsExpiredTicket()
    {
        using var s = new Server();
        using var ui = new Ui(s, change: d => Array.ForEach(d.Fields, f => f.Required = false));
        ui.Ready();
        ui.Do(() => ui.Get<Button>("_submit").PerformClick());
        ui.Until(() => ui.Get<Label>("_formError").Text == "En az bir alanı doldurun.");
        // The session ends while the request is on its way.
        var submit = ui.Do(() =>
        {
            var session = ui.Get<AgentSession>("_session");
            ui.Inputs[0].Input.Text = "Ali Veli";
            var task = (Task)typeof(MainForm).GetMethod("SubmitAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(ui.Form, null);
            Helpers.Field<Action<string>>(session, "Ended")("bitti");
            return task;
        });
        submit.Wait();
        Helpers.Until(() => s.Rooms().Count == 2);
        ui.Ready();
        s.Op($"op/rooms/{ui.ConnectId}/drop", new { seconds = 60 });
        s.Op($"op/rooms/{ui.ConnectId}/end", new { message = "bitti" });
        Fill(ui, "Ali Veli", "");
        ui.Until(() => ui.Get<Label>("_formError").Text == "Oturum süresi doldu; uygulamayı yeniden açın.");
    }

    [Fact]
    public void OpenSession_ShowsServerErrorsAndRetries()
    {
        var port = Server.FreePort();
        using (var ui = new Ui(null, url: new Uri($"http://127.0.0.1:{port}/")))
        {
            ui.Until(() => ui.Status == "Sunucuya ulaşılamıyor; yeniden deneniyor...");
            using var s = new Server(port: port);
            ui.Ready();
        }
        using (var s = new Server("--SessionsPerMinute=0"))
        using (var ui = new Ui(s)) ui.Until(() => ui.Status == "Çok fazla deneme; biraz sonra yeniden denenecek.");
        using (var s = new Server())
        using (var ui = new Ui(s, change: d => d.ModuleCode = "ESKI")) ui.Until(() => ui.Status.StartsWith("Bu destek programı devre dışı"));
    }

    /// <summary>Fills name, phone and topic and presses submit.</summary>
    internal static void Fill(Ui ui, string name, string phone) => ui.Do(() =>
    {
        var inputs = ui.Inputs;
        inputs[0].Input.Text = name;
        inputs[1].Input.Text = phone;
        ((ComboBox)inputs[3].Input).SelectedItem = "Arıza";
        ui.Get<Button>("_submit").PerformClick();
    });
}
