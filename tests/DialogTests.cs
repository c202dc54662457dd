using System.Reflection;
using System.Windows.Forms;

namespace ElevateAdmin.Tests;

/// <summary>The setup's dialog, opened by its own Main in this process on the display that the test command starts.</summary>
public class DialogTests
{
    private static T OnDialog<T>(Form form, Func<T> read) => (T)form.Invoke(read);

    [Fact]
    public void UninstallWithEraseLetsAFreshInstallTakeAToken()
    {
        _ = TestFolders.Root;
        Directory.CreateDirectory(IdentityStore.Root);
        File.WriteAllText(IdentityStore.FilePath, "");
        var main = typeof(IdentityStore).Assembly.GetType("Program")!.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
        var dialog = new Thread(() => ((Task)main.Invoke(null, new object[] { new string[0] })!).Wait());
        dialog.SetApartmentState(ApartmentState.STA);
        dialog.Start();
        Assert.True(WindowsServiceTests.Wait(() => Application.OpenForms.Count == 1 && Application.OpenForms[0].IsHandleCreated), "the dialog did not open");
        var form = Application.OpenForms[0];
        var install = OnDialog(form, () => form.Controls.OfType<Button>().Single(b => b.Text == "Install audit agent"));
        var token = OnDialog(form, () => form.Controls.OfType<System.Windows.Forms.TextBox>().ElementAt(1));
        Assert.False(OnDialog(form, () => install.Enabled || token.Enabled));
        form.BeginInvoke(() =>
        {
            form.Controls.OfType<CheckBox>().Single().Checked = true;
            form.Controls.OfType<Button>().Single(b => b.Text == "Uninstall").PerformClick();
        });
        Assert.True(WindowsServiceTests.Wait(() => Application.OpenForms.Count == 2 && Application.OpenForms[1].IsHandleCreated), "no confirmation was asked");
        var confirmation = Application.OpenForms[1];
        confirmation.BeginInvoke(() => confirmation.DialogResult = DialogResult.Yes);
        Assert.True(WindowsServiceTests.Wait(() => OnDialog(form, () => install.Enabled)), "Install stayed disabled");
        Assert.False(File.Exists(IdentityStore.FilePath));
        Assert.True(OnDialog(form, () => token.Enabled));
        form.Invoke(form.Close);
        Assert.True(dialog.Join(20000));
    }
}
