using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class InstallUpdateTests : IDisposable
{
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    /// <summary>
    /// Unique per test instance, because xUnit builds a new instance for each test.
    /// </summary>
    private readonly string dataHome = Path.Combine(Path.GetTempPath(), "pharmalog_test_" + Guid.NewGuid().ToString("N"));
    private readonly string installDir;
    private readonly PharmaLogUpdateForm form = new PharmaLogUpdateForm();

    public InstallUpdateTests()
    {
        installDir = Path.Combine(dataHome, "Programs", "PharmaLog Ana Bilgisayar");
        Directory.CreateDirectory(dataHome);
        // The form's install folder is expected to resolve under dataHome, so installDir is built
        // from it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        // Prepended so the stub programs are found before any real ones.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public void Dispose()
    {
        form.Dispose();
        Directory.Delete(dataHome, true);
    }

    // Runs the work of the button, closes the message box it shows and returns that box's caption.
    private string Install()
    {
        string caption = null;
        var timer = new Timer { Interval = 100 };
        timer.Tick += (sender, args) =>
        {
            // The message box is modal and blocks Invoke below, but this tick still runs inside
            // its message loop, so it can record and close the box. Caption stays null if no box
            // appears.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
            {
                caption = box.Text;
                box.Close();
            }
        };
        timer.Start();
        // The method is found by name; renaming it makes GetMethod return null and Invoke throw.
        typeof(PharmaLogUpdateForm).GetMethod("InstallUpdate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        timer.Dispose();
        return caption;
    }

    /// <summary>
    /// Single throws if the form ever has more than one button.
    /// </summary>
    private bool ButtonEnabled => form.Controls.OfType<Button>().Single().Enabled;

    [Fact]
    public void InstallReplacesProgramFilesAndKeepsData()
    {
        Directory.CreateDirectory(Path.Combine(installDir, "uploads"));
        File.WriteAllText(Path.Combine(installDir, "uploads", "photo.jpg"), "photo");
        File.WriteAllText(Path.Combine(installDir, "database.sqlite"), "patients");
        File.WriteAllText(Path.Combine(installDir, "server.js"), "old");

        Assert.Equal("Tamamlandı", Install());

        Assert.Equal(File.ReadAllText(Path.Combine(Stubs, "payload", "server.js")), File.ReadAllText(Path.Combine(installDir, "server.js")));
        Assert.True(File.Exists(Path.Combine(installDir, "lib", "app.js")));
        Assert.Equal("patients", File.ReadAllText(Path.Combine(installDir, "database.sqlite")));
        Assert.Equal(new[] { "photo.jpg" }, Directory.GetFiles(Path.Combine(installDir, "uploads")).Select(Path.GetFileName));
        Assert.Equal("photo", File.ReadAllText(Path.Combine(installDir, "uploads", "photo.jpg")));
        Assert.False(Directory.Exists(Path.Combine(installDir, "node_modules")));
    }

    [Fact]
    public void MissingInstallFolderWarnsAndCreatesNothing()
    {
        Assert.Equal("Kurulum bulunamadı", Install());

        Assert.Empty(Directory.GetFileSystemEntries(dataHome));
        Assert.True(ButtonEnabled);
    }

    [Fact]
    public void FailureDuringCopyReportsErrorAndEnablesButton()
    {
        Directory.CreateDirectory(installDir);
        // A plain file where the package has the folder lib/.
        File.WriteAllText(Path.Combine(installDir, "lib"), "in the way");

        Assert.Equal("Hata", Install());

        Assert.True(ButtonEnabled);
    }
}
