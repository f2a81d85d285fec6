using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.IO.Compression;

public class PharmaLogUpdateForm : Form
{
    private readonly Button updateButton = new Button();
    private readonly Label titleLabel = new Label();
    private readonly Label infoLabel = new Label();
    private readonly ProgressBar progressBar = new ProgressBar();
    private readonly string version = "1.0.22";

    public PharmaLogUpdateForm()
    {
        Text = "PharmaLog Güncelleme";
        Width = 560;
        Height = 300;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.White;

        titleLabel.Text = "PharmaLog " + version + " Güncellemesi";
        titleLabel.Font = new Font("Segoe UI", 16, FontStyle.Bold);
        titleLabel.Left = 28;
        titleLabel.Top = 24;
        titleLabel.Width = 490;
        titleLabel.Height = 36;

        infoLabel.Text = "Bu güncelleme program dosyalarını yeniler. Danışan verileri, database.sqlite ve uploads klasörü korunur.";
        infoLabel.Font = new Font("Segoe UI", 10);
        infoLabel.Left = 30;
        infoLabel.Top = 75;
        infoLabel.Width = 490;
        infoLabel.Height = 70;

        progressBar.Left = 30;
        progressBar.Top = 155;
        progressBar.Width = 490;
        progressBar.Height = 22;
        progressBar.Style = ProgressBarStyle.Continuous;

        updateButton.Text = "Güncellemeyi Kur";
        updateButton.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        updateButton.Left = 330;
        updateButton.Top = 195;
        updateButton.Width = 190;
        updateButton.Height = 42;
        updateButton.Click += (sender, args) => InstallUpdate();

        Controls.Add(titleLabel);
        Controls.Add(infoLabel);
        Controls.Add(progressBar);
        Controls.Add(updateButton);
    }

    private void InstallUpdate()
    {
        updateButton.Enabled = false;
        try
        {
            progressBar.Value = 5;

            var appRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var targetDir = Path.Combine(appRoot, "Programs", "PharmaLog Ana Bilgisayar");

            if (!Directory.Exists(targetDir))
            {
                MessageBox.Show("PharmaLog Ana Bilgisayar kurulum klasörü bulunamadı:\n" + targetDir, "Kurulum bulunamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                updateButton.Enabled = true;
                return;
            }

            progressBar.Value = 20;
            // The server is stopped before the backup and any copying, so nothing it writes after
            // the backup is lost at the restore, and the copy does not meet files it holds open.
            KillNodeServer();
            progressBar.Value = 35;

            // The name is stamped to the second, and the folder is not removed after success. Two
            // runs within one second share the same folder.
            var backupDir = Path.Combine(Path.GetTempPath(), "PharmaLogUpdateBackup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(backupDir);
            var dbPath = Path.Combine(targetDir, "database.sqlite");
            var uploadsPath = Path.Combine(targetDir, "uploads");
            // These flags are read before anything changes. Only data that existed before the
            // update is restored later.
            var hadDb = File.Exists(dbPath);
            var hadUploads = Directory.Exists(uploadsPath);

            if (hadDb)
            {
                File.Copy(dbPath, Path.Combine(backupDir, "database.sqlite"), true);
            }
            if (hadUploads)
            {
                CopyDirectory(uploadsPath, Path.Combine(backupDir, "uploads"), true);
            }

            var tmpZip = Path.Combine(Path.GetTempPath(), "pharmalog_update_payload_" + Guid.NewGuid().ToString("N") + ".zip");
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            {
                // The manifest resource name must be exactly "payload.zip".
                if (stream == null) throw new Exception("Güncelleme paketi bulunamadı.");
                using (var file = File.Create(tmpZip)) stream.CopyTo(file);
            }

            var extractDir = Path.Combine(Path.GetTempPath(), "pharmalog_update_extract_" + Guid.NewGuid().ToString("N"));
            // ExtractToDirectory throws if a target file already exists. The fresh GUID-named
            // folder keeps earlier runs from colliding with this one.
            ZipFile.ExtractToDirectory(tmpZip, extractDir);
            progressBar.Value = 55;

            var protectedNames = new[] { "database.sqlite", "uploads", "node_modules", "local_server.out.log", "local_server.err.log", "pharmalog_server.pid", "pharmalog_sessions.json", "pharmalog_update.log" };
            foreach (var sourcePath in Directory.GetFileSystemEntries(extractDir))
            {
                var name = Path.GetFileName(sourcePath);
                // Only top-level entries of the package are compared, ignoring case. An entry with
                // one of these names deeper in the tree is still copied over the installation.
                if (Array.Exists(protectedNames, protectedName => String.Equals(protectedName, name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                var destPath = Path.Combine(targetDir, name);
                if (Directory.Exists(sourcePath))
                {
                    CopyDirectory(sourcePath, destPath, true);
                }
                else
                {
                    File.Copy(sourcePath, destPath, true);
                }
            }

            progressBar.Value = 80;
            if (hadDb)
            {
                File.Copy(Path.Combine(backupDir, "database.sqlite"), dbPath, true);
            }
            if (hadUploads)
            {
                // The current uploads folder is deleted first, so the restored folder ends up
                // holding exactly the backed-up files.
                if (Directory.Exists(uploadsPath)) Directory.Delete(uploadsPath, true);
                CopyDirectory(Path.Combine(backupDir, "uploads"), uploadsPath, true);
            }

            // A cleanup failure is ignored so it cannot turn a finished update into an error
            // message.
            try { File.Delete(tmpZip); } catch { }
            try { Directory.Delete(extractDir, true); } catch { }

            progressBar.Value = 100;
            var starter = Path.Combine(targetDir, "ana_bilgisayar_gizli_baslat.vbs");
            if (File.Exists(starter))
            {
                Process.Start(new ProcessStartInfo("wscript.exe", "\"" + starter + "\"") { UseShellExecute = false, CreateNoWindow = true });
            }
            MessageBox.Show("Güncelleme tamamlandı. PharmaLog yeniden açılıyor.", "Tamamlandı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
        catch (Exception ex)
        {
            // The button is re-enabled so the update can be started again.
            updateButton.Enabled = true;
            MessageBox.Show("Güncelleme tamamlanamadı:\n" + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static void KillNodeServer()
    {
        foreach (var process in Process.GetProcessesByName("node"))
        {
            try
            {
                // Only node processes whose main window title contains "PharmaLog" are stopped.
                // Errors such as an already exited process are ignored.
                var title = process.MainWindowTitle ?? "";
                if (title.IndexOf("PharmaLog", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    process.Kill();
                    // Waits at most 3000 ms and then continues whether or not the process has
                    // exited.
                    process.WaitForExit(3000);
                }
            }
            catch { }
        }
    }

    private static void CopyDirectory(string source, string destination, bool overwrite)
    {
        Directory.CreateDirectory(destination);
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            // All folders are created before any file, so every File.Copy finds its parent folder.
            Directory.CreateDirectory(dir.Replace(source, destination));
        }
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, file.Replace(source, destination), overwrite);
        }
    }

    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new PharmaLogUpdateForm());
    }
}
