/*
 * Opens app windows and drives them through their controls: the QSO form's locked and unlocked
 * states, the logbook's ADIF import summary, and the help and About windows. Controls are found by
 * walking each form's tree and matching by name or text. The file picker and the message box are
 * swapped for delegates, so the import needs no user. Sharing the MainForm collection keeps these
 * tests from running alongside the other window tests.
 */
using System.Windows.Forms;
using DaldeLia.App;
using DaldeLia.Core.Logbook;
using Xunit;

namespace DaldeLia.Tests;

[Collection("MainForm")]  // windows run one at a time
public class AppWindowTests
{
    /// <summary>
    /// Depth-first, each control before its children, so fields nested inside panels are found too.
    /// </summary>
    private static IEnumerable<Control> All(Control p)
    {
        foreach (Control c in p.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    [Fact]
    public void QsoFormOpenedAsTheMainWindowDoesWiresCallFieldAndSave()
    {
        var draft = new QsoDraft();
        using var f = new QsoForm(draft) { Docked = false };
        QsoRecord? saved = null;
        int saves = 0;
        f.SaveClicked += () => { saves++; saved = draft.CompleteForSave(DateTime.UtcNow); };
        f.Show();
        var call = All(f).OfType<TextBox>().Single(c => c.Name == "call");
        var save = All(f).OfType<Button>().Single(b => b.Text == "Save");
        // No QSO running: the fields are read-only and Save is off.
        Assert.True(call.ReadOnly);
        Assert.False(save.Enabled);

        // Starting an empty draft on a rig frequency and showing it unlocks the fields.
        draft.BeginEmpty(7_025_000, QsoSource.Rig);
        f.ShowDraft(null, true);
        Assert.False(call.ReadOnly);
        call.Text = "dl1abc";
        // The tip shows the lower-case entry in upper case.
        Assert.Equal("DL1ABC open on QRZ.com", f.GlobeTip);
        call.Text = "";
        save.PerformClick();
        Assert.Equal(1, saves);
        Assert.Null(saved);   // no callsign: nothing is saved
    }

    [Fact]
    public void LogbookImportCountsImportedDuplicateAndInvalidRecords()
    {
        string dir = Path.Combine(Path.GetTempPath(), "logbook-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var db = LogDb.Open(Path.Combine(dir, "logbuch.db"));
        string adi = Path.Combine(dir, "in.adi");
        const string qso = "<CALL:5>K1ABC <QSO_DATE:8>20261201 <TIME_ON:4>1234 <BAND:3>20m <MODE:2>CW <EOR>\n";
        // The same QSO twice, then a record without CALL and QSO_DATE: one of each count in the
        // summary.
        File.WriteAllText(adi, "<EOH>\n" + qso + qso + "<BAND:3>40m <MODE:2>CW <EOR>\n");
        using var f = new LogbookForm(db, "1.0", () => new QslAccess());
        string shown = "";
        f.PickOpen = () => adi;
        f.Info = (text, _) => shown = text;
        f.Show();
        All(f).OfType<Button>().Single(b => b.Text == "ADIF import …").PerformClick();
        Assert.StartsWith("1 QSO imported, 1 already present (skipped), 1 without callsign/date.", shown);
        Assert.Single(db.Query(null));
    }

    /// <summary>The help window opens on the help text shipped with the program, at the propagation map's
    /// section when its HELP tile asks for it; About lists the bundled packages.</summary>
    [Fact]
    public void HelpOpensOnTheShippedTextAtItsTopicAndAboutListsThePackages()
    {
        using var owner = new Form();
        owner.Show();
        HelpForm.ShowHelp(owner, "Propagation forecast");        // as PropForm's HELP tile does
        var help = Application.OpenForms.OfType<HelpForm>().Single();
        var text = All(help).OfType<TextBox>().Single();
        // A start past zero shows that the text was placed at the topic rather than at its top.
        Assert.True(text.SelectionStart > 0, text.Text);
        Assert.StartsWith("Propagation forecast", text.Text.Substring(text.SelectionStart));
        help.Close();
        Assert.True(AboutForm.LicenseText().Contains("NAudio.Core"), AboutForm.LicenseText());
    }
}
