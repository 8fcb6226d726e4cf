using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using ESRI.PS.A4IConfigUtil.AGSAdmin;

namespace ESRI.PS.A4IConfigUtil
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Browse(TextBox textBox)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.SelectedPath = textBox.Text;
                if (dialog.ShowDialog(this.GetIWin32Window()) == System.Windows.Forms.DialogResult.OK)
                    textBox.Text = dialog.SelectedPath;
            }
        }

        private void BtnBrowseInstallDir_Click(object sender, RoutedEventArgs e)
        {
            Browse(this.txtInstallDir);
        }

        private void BtnBrowseConfigDir_Click(object sender, RoutedEventArgs e)
        {
            Browse(this.txtConfigDir);
        }

        private void BtnBrowseOutputDir_Click(object sender, RoutedEventArgs e)
        {
            Browse(this.txtOutputDir);
        }

        private void BtnConfigure_Click(object sender, RoutedEventArgs e)
        {
            string url = this.txtUrl.Text, user = this.txtUser.Text, password = this.pwdPassword.Password;
            string installDir = this.txtInstallDir.Text, configDir = this.txtConfigDir.Text, outputDir = this.txtOutputDir.Text;

            var fields = new[] {
                Tuple.Create("Server URL", url), Tuple.Create("User name", user), Tuple.Create("Password", password),
                Tuple.Create("Installation Files Location", installDir), Tuple.Create("Configuration Directory", configDir),
                Tuple.Create("Output Directory", outputDir) };
            var missing = fields.FirstOrDefault(field => String.IsNullOrWhiteSpace(field.Item2));
            if (missing != null)
            {
                MessageBox.Show(this, "Please enter the " + missing.Item1 + ".", this.Title);
                return;
            }

            try
            {
                var handler = new AGSAdminRestServiceHandler(user, password, url);
                if (!handler.IsAdminCredential())
                {
                    MessageBox.Show(this, "The user " + user + " has no administrative privilege on the server.", this.Title);
                    return;
                }

                // An output directory registered before stays where it is.
                var registered = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(handler.GetA4iOutputDirectory());
                bool existingOutputDir = registered.ContainsKey("physicalPath");
                if (existingOutputDir)
                    outputDir = registered["physicalPath"] as string;

                string soeName = ConfigurationManager.AppSettings["SOEName"];
                var configFiles = Directory.GetFiles(installDir)
                    .Where(file => !".soe".Equals(Path.GetExtension(file), StringComparison.OrdinalIgnoreCase)).ToList();

                var summary = new Summary
                {
                    Owner = this,
                    AGSUrl = url,
                    InstallDir = installDir,
                    ConfigDir = configDir,
                    OutputDir = outputDir,
                    ExistingOutputDir = existingOutputDir,
                    OverwriteConfigDir = configFiles.Any(file => File.Exists(Path.Combine(configDir, Path.GetFileName(file)))),
                    CreateOutputDir = !Directory.Exists(outputDir),
                    OverwriteOutputDir = Directory.Exists(outputDir) && Directory.EnumerateFileSystemEntries(outputDir).Any()
                };
                summary.ShowDialog();
                if (!summary.Configure) return;

                Directory.CreateDirectory(configDir);
                foreach (string file in configFiles)
                    File.Copy(file, Path.Combine(configDir, Path.GetFileName(file)), true);
                if (summary.CreateOutputDir)
                    Directory.CreateDirectory(outputDir);

                var responses = new StringBuilder();
                var upload = handler.UploadFile(Path.Combine(installDir, soeName + ".soe"));
                responses.AppendLine("Upload: " + upload.Status);
                if (handler.IsSOERegistered(soeName))
                    responses.AppendLine("Update extension: " + handler.UpdateExtension(upload.Item.itemID));
                else
                    responses.AppendLine("Register extension: " + handler.RegisterExtension(upload.Item.itemID));
                if (!existingOutputDir)
                    responses.AppendLine("Register output directory: " +
                        handler.RegisterDirectory("arcgisforinspire", outputDir, "OUTPUT", "Output directory of the server object extension", null));

                MessageBox.Show(this, responses.ToString(), this.Title);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
