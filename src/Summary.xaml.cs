/*
 * Shows a read-only summary of the chosen configuration settings and records whether the user
 * confirmed them. The caller fills the public properties, and Window_Loaded then turns their
 * values into formatted text in txtBlkSummary, adding warning or note lines according to the
 * boolean flags. The properties should be set before the window loads, because later changes are
 * not reflected in the text. After the window closes, Configure is true only if the Configure
 * button was clicked.
 */
using System;




using System.Windows;

using System.Windows.Controls;


using System.Windows.Documents;






namespace ESRI.PS.A4IConfigUtil
{
    public partial class Summary : Window
    {
        /// <summary>
        /// Only BtnConfigure_Click sets this to true, so closing the window any other way leaves it
        /// false and tells the caller not to proceed.
        /// </summary>
        private bool _configure = false;
        public bool Configure
        {
            get { return _configure; }
            set { _configure = value; }
        }

        /// <summary>
        /// The URL and directory strings are inserted verbatim after their labels; with the empty
        /// defaults, a label appears with nothing after it.
        /// </summary>
        private string _agsUrl = string.Empty;
        public string AGSUrl
        {
            get { return _agsUrl; }
            set { _agsUrl = value; }
        }

        private string _installDir = string.Empty;
        public string InstallDir
        {
            get { return _installDir; }
            set { _installDir = value; }
        }

        private string _configDir = string.Empty;
        public string ConfigDir
        {
            get { return _configDir; }
            set { _configDir = value; }
        }

        private string _outputDir = string.Empty;
        public string OutputDir
        {
            get { return _outputDir; }
            set { _outputDir = value; }
        }

        /// <summary>
        /// The overwrite and existing-directory flags each add their warning or note only when
        /// true.
        /// </summary>
        private bool _overwriteConfigDir = false;
        public bool OverwriteConfigDir
        {
            get { return _overwriteConfigDir; }
            set { _overwriteConfigDir = value; }
        }

        private bool _overwriteOutputDir = false;
        public bool OverwriteOutputDir
        {
            get { return _overwriteOutputDir; }
            set { _overwriteOutputDir = value; }
        }

        private bool _createOutputDir = false;
        public bool CreateOutputDir
        {
            get { return _createOutputDir; }
            set { _createOutputDir = value; }
        }

        /// <summary>
        /// This flag works the other way round: the access warning appears when it is false, so
        /// leaving the default shows the warning.
        /// </summary>
        private bool _accessConfigDir = false;
        public bool AccessConfigDir
        {
            get { return _accessConfigDir; }
            set { _accessConfigDir = value; }
        }

        private bool _existingOutputDir = false;
        public bool ExistingOutputDir
        {
            get { return _existingOutputDir; }
            set { _existingOutputDir = value; }
        }

        public Summary()
        {
            InitializeComponent();
        }

        private void BtnConfigure_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before Close so the caller sees it as soon as the window is closed.
            _configure = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without touching _configure, which keeps its false default.
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing first keeps the text from being duplicated if this handler runs more than
            // once.
            this.txtBlkSummary.Inlines.Clear();

            // Each section is a bold label followed by its plain value, and sections are separated
            // by two line breaks.
            this.txtBlkSummary.Inlines.Add(new Underline(new Bold(new Run("ArcGIS for INSPIRE - Configuration Summary"))));
            this.txtBlkSummary.Inlines.Add(Environment.NewLine);
            this.txtBlkSummary.Inlines.Add(Environment.NewLine);

            this.txtBlkSummary.Inlines.Add(new Bold(new Run("Server URL: ")));
            this.txtBlkSummary.Inlines.Add(_agsUrl);
            this.txtBlkSummary.Inlines.Add(Environment.NewLine);
            this.txtBlkSummary.Inlines.Add(Environment.NewLine);

            this.txtBlkSummary.Inlines.Add(new Bold(new Run("Installation Files Location: ")));
            this.txtBlkSummary.Inlines.Add(_installDir);
            this.txtBlkSummary.Inlines.Add(Environment.NewLine);
            this.txtBlkSummary.Inlines.Add(Environment.NewLine);

            this.txtBlkSummary.Inlines.Add(new Bold(new Run("Configuration Directory: ")));
            this.txtBlkSummary.Inlines.Add(_configDir);
            // Each warning is preceded by a single line break so it sits directly under the value.
            // Both directory warnings can appear together.
            if (_overwriteConfigDir == true)
            {
                this.txtBlkSummary.Inlines.Add(Environment.NewLine);
                this.txtBlkSummary.Inlines.Add(new Italic(new Run("WARNING: Existing configuration files will be overwritten!")));
            }
            if (_accessConfigDir == false)
            {
                this.txtBlkSummary.Inlines.Add(Environment.NewLine);
                this.txtBlkSummary.Inlines.Add(new Italic(new Run("WARNING: Could not determine if the ArcGIS Server service user has access to the ArcGIS for INSPIRE Configuration Directory. Please ensure the ArcGIS Server service user has Modify access to this directory.")));
            }
            this.txtBlkSummary.Inlines.Add(Environment.NewLine);
            this.txtBlkSummary.Inlines.Add(Environment.NewLine);

            this.txtBlkSummary.Inlines.Add(new Bold(new Run("Output Directory: ")));
            this.txtBlkSummary.Inlines.Add(_outputDir);
            if (_overwriteOutputDir == true)
            {
                this.txtBlkSummary.Inlines.Add(Environment.NewLine);
                this.txtBlkSummary.Inlines.Add(new Italic(new Run("WARNING: Existing output files will be overwritten!")));
            }
            // For example, with OverwriteOutputDir and ExistingOutputDir both true, two italic
            // lines follow the output directory, first the overwrite warning and then this note.
            if (_existingOutputDir == true)
            {
                this.txtBlkSummary.Inlines.Add(Environment.NewLine);
                this.txtBlkSummary.Inlines.Add(new Italic(new Run("NOTE: An existing ArcGIS for INSPIRE output directory was detected. To change the ArcGIS for INSPIRE output directory location, cancel the configuration and unregister the existing argisforinspire output directory in ArcGIS Server Manager, then re-run this configuration utility.")));
            }
        }
    }
}
