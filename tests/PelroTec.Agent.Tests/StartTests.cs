using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PelroTec.Agent.Tests;

public sealed class StartTests
{
    [Fact]
    public void Start_ShowsSettingsFieldsAndGroupedConnectionId()
    {
        using var s = new Server();
        using var ui = new Ui(s);
        ui.Ready();
        Assert.Equal(5, ui.Def.Fields.Length);
        Assert.Equal(ui.Def.Fields.Select(f => f.Label), ui.Get<List<(FieldDef Def, Control Input)>>("_inputs").Select(i => i.Def.Label));
        Assert.Matches(@"^\d{3} \d{3} \d{3}$", ui.Do(() => ui.Get<Label>("_idText").Text));
        Assert.Equal(ui.ConnectId, ui.Do(() => ui.Get<Label>("_idText").Text).Replace(" ", ""));
        Assert.Equal("Bağlantı için hazır (güvenli bağlantı)", ui.Status);
        Assert.True(ui.Do(() => ui.Get<Button>("_submit").Enabled));
    }
}
