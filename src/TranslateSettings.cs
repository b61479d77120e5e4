/*
 * Runs as a mostly hidden Windows Forms program that turns a Settings.xml from a content directory
 * into a SmartSystems DoAction message and sends it to a core and client application. The
 * constructor creates and initializes the SmartSystems API object. Load reads the command-line
 * switches and the /path message document, loads Settings.xml and runs it through an XSL
 * transform. Activated then connects and, on a single-device drop, may show FieldCreator prompts
 * before fc_OnOkPressed substitutes %Name% placeholders. PrepareAndSendMessage writes the final
 * settings to a subdirectory and sends the message. m_xd, docMessage and m_htReplacementStrings
 * carry the data between these steps, so Load must run before Activated.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Reflection; 
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

using Intermec.DeviceManagement.SmartSystem;

namespace Intermec.Application.SmartSystems.TranslateSettings
{
	/// <summary>
	/// The main form; it also serves as the progress log shown in tb_main and the status bar.
	/// </summary>
	public class TranslateSettings : System.Windows.Forms.Form
	{
		/// <summary>
		/// The default transform; Load switches to TRANSFORM_FILE_FOLDER when the /path document
		/// contains a DeviceList group.
		/// </summary>
		private const string TRANSFORM_FILE = "TranslateSettings.xsl";
		private const string TRANSFORM_FILE_SINGLE = "TranslateSettings.xsl";
		private const string TRANSFORM_FILE_FOLDER = "TranslateSettingsForMiltipleDevices.xsl";
		/// <summary>
		/// Appended to the content directory to find the input settings file.
		/// </summary>
		private const string SETTINGS_FILE = "Settings.xml";
		
		/// <summary>
		/// /folder must match the whole argument, while the other switches are prefixes whose value
		/// follows with no separator, so "/coreHOST1" gives the core name "HOST1".
		/// </summary>
		private const string ARG_FOLDER   = "/folder";
		private const string ARG_PATH     = "/path";
		private const string ARG_ACTION   = "/action";
		private const string ARG_CORE     = "/core";
		private const string ARG_CLIENT   = "/client";

		private const string SS_ROOT_PATH_KEY = @"SOFTWARE\Intermec\SmartSystem";
		private const string SS_ROOT_PATH_VALUE = "SmartSystemPath";

		private const string m_szIQ_CORE_NAME = "%IQ_CORE_NAME%";
		private const string m_szTRUE_FALSE = "%True_False%";

        /// <summary>
        /// Copied into ss.ActionTimeout just before DoAction.
        /// </summary>
        uint m_uiTimeout = 60;

		string m_AppDir = "";
        string m_szDestAppName;
        /// <summary>
        /// Used as the DoAction destination unless a /core switch overrides it.
        /// </summary>
        string m_szDestCoreName = "LOCALHOST";
        /// <summary>
        /// Filled only from the RootDirectory field of the /path document while it is still empty;
        /// if it stays empty the settings path becomes "\Settings.xml".
        /// </summary>
        string m_szContentDir = "";
        string m_szAction = "";
        string m_MessageToSend = "";
		/// <summary>
		/// Receives the core's reply from DoAction and is then written to the log.
		/// </summary>
		StringBuilder m_MsgRecved;
        /// <summary>
        /// Maps "%Name%" keys to replacement text, from /v switches and from prompted fields; a
        /// prompted field overwrites a /v entry with the same name.
        /// </summary>
        Hashtable m_htReplacementStrings = new Hashtable();
        /// <summary>
        /// Controls whether the form is hidden, whether PrepareAndSendMessage pauses after sending,
        /// and whether it disposes the form at the end.
        /// </summary>
        bool m_fFolderMode = true;

		/// <summary>
		/// Set by Closing and by the OK button; PrepareAndSendMessage checks it after DoAction
		/// returns and writes nothing more to the log once it is set.
		/// </summary>
		bool m_fExiting;
		/// <summary>
		/// Win32 calls used only by HandleRunningInstance to raise the window.
		/// </summary>
		[DllImport("User32.dll", EntryPoint="ShowWindowAsync")]
		static extern bool ShowWindowAsync(  IntPtr hWnd,int cmdShow);
		[DllImport("User32.dll", EntryPoint="SetForegroundWindow")]
		static extern bool SetForegroundWindow(IntPtr hWnd);
		[DllImport("User32.dll", EntryPoint="SetWindowPos")]
		static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWinAfter, int X, int Y, int cx, int cy, System.UInt32 flags);

        /// <summary>
        /// Created in the constructor, connected on each activation and disconnected in
        /// TranslateSettings_Closing.
        /// </summary>
        Intermec.DeviceManagement.SmartSystem.SS_ApiEx ss;

		System.Windows.Forms.StatusBar statusBar1;
		private System.Windows.Forms.StatusBarPanel Status;
        /// <summary>
        /// Aborted and joined during closing when it is not null.
        /// </summary>
        private System.Threading.Thread m_SendThread;
        private string m_SettingsFileName;
        private string m_TransformFileName;
        /// <summary>
        /// Holds the settings: first Settings.xml, then the transform output, then the text with
        /// placeholders substituted, which is saved to the subdirectory.
        /// </summary>
        XmlDocument m_xd = new XmlDocument();
        /// <summary>
        /// The document passed with /path; PrepareAndSendMessage edits its RootDirectory field and
        /// sends its XML as the message body.
        /// </summary>
        XmlDocument docMessage = new XmlDocument();
        FieldCreator fc = new FieldCreator();
        private Button btn_ok;
        private TextBox tb_main;
        /// <summary>
        /// True when the /path document has a DeviceList group; it selects the folder transform and
        /// makes Activated skip prompting.
        /// </summary>
        bool dropIsOnFolder = false;
        string xmlSettings;
        /// <summary>
        /// Set in Activated and read again by fc_OnOkPressed, so Activated must run before OK is
        /// handled.
        /// </summary>
        XmlNodeList prompts;
        /// <summary>
        /// Keeps later activations from prompting again or sending Settings.xml a second time.
        /// </summary>
        bool fOnce = false;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;

		/// <summary>
		/// Starts hidden and fully transparent, then registers with SmartSystems under a
		/// per-process name and initializes the API with the UTF-8 bytes of a fixed string.
		/// </summary>
		public TranslateSettings()
		{
            //
            // Required for Windows Form Designer support
            //
            Visible = false;
            Opacity = 0;
            InitializeComponent();


            // The process id is written in hex, so process 4660 gives "XltSets1234"; this keeps
            // two running copies from sharing one name.
            string szSmartSystemserverName = "XltSets" + Process.GetCurrentProcess().Id.ToString("x");
            ss = new Intermec.DeviceManagement.SmartSystem.SS_ApiEx(szSmartSystemserverName);
            byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes("<smartsystems-api-key>");
            ss.Init(keyBytes);
			
			Visible = false;
		}

        delegate void SetTextCallback(string text);
        /// <summary>
        /// Calls itself again on the UI thread through Invoke when needed, so only the creating
        /// thread touches the status panel; Invoke blocks the caller until the update has run.
        /// </summary>
        private void SetText(string text)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.statusBar1.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetText);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.statusBar1.Panels[0].Text = text;
            }
        }

        delegate void ShutDownCallback();

        /// <summary>
        /// Appends one line to the log box and uses the same Invoke marshalling as SetText, so
        /// worker code may call it.
        /// </summary>
        private void SetMessageText(string text)
        {
            if (this.tb_main.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetMessageText);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                // Each call rebuilds the whole Text string and adds CRLF, so every message ends up
                // on its own line.
                this.tb_main.Text += text + "\r\n";
            }
        }

        delegate void TopWindowCallback();
        /// <summary>
        /// Raises this process's main window to the front as a topmost window, marshalled onto the
        /// UI thread.
        /// </summary>
        private void TopWindow()
        {
            if (this.InvokeRequired)
            {
                TopWindowCallback d = new TopWindowCallback(TopWindow);
                this.Invoke(d);
            }
            else
            {
                Process thisProc = Process.GetCurrentProcess();
                TranslateSettings.HandleRunningInstance(thisProc);
            }
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Designer layout; it wires Load, Activated, Closing and the OK click, and Opacity 0 with
		/// ShowInTaskbar false keeps the window out of sight.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TranslateSettings));
            this.statusBar1 = new System.Windows.Forms.StatusBar();
            this.Status = new System.Windows.Forms.StatusBarPanel();
            this.btn_ok = new System.Windows.Forms.Button();
            this.tb_main = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.Status)).BeginInit();
            this.SuspendLayout();
            // 
            // statusBar1
            // 
            this.statusBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.statusBar1.Dock = System.Windows.Forms.DockStyle.None;
            this.statusBar1.Location = new System.Drawing.Point(3, 283);
            this.statusBar1.Name = "statusBar1";
            this.statusBar1.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.Status});
            this.statusBar1.ShowPanels = true;
            this.statusBar1.Size = new System.Drawing.Size(586, 22);
            this.statusBar1.TabIndex = 17;
            // 
            // Status
            // 
            this.Status.Name = "Status";
            this.Status.Width = 1000;
            // 
            // btn_ok
            // 
            this.btn_ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btn_ok.Location = new System.Drawing.Point(499, 254);
            this.btn_ok.Name = "btn_ok";
            this.btn_ok.Size = new System.Drawing.Size(75, 23);
            this.btn_ok.TabIndex = 18;
            this.btn_ok.Text = "OK";
            this.btn_ok.UseVisualStyleBackColor = true;
            this.btn_ok.Click += new System.EventHandler(this.btn_ok_Click);
            // 
            // tb_main
            // 
            this.tb_main.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tb_main.Font = new System.Drawing.Font("Courier New", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tb_main.Location = new System.Drawing.Point(12, 12);
            this.tb_main.Multiline = true;
            this.tb_main.Name = "tb_main";
            this.tb_main.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tb_main.Size = new System.Drawing.Size(562, 236);
            this.tb_main.TabIndex = 19;
            // 
            // TranslateSettings
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(586, 308);
            this.Controls.Add(this.tb_main);
            this.Controls.Add(this.btn_ok);
            this.Controls.Add(this.statusBar1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "TranslateSettings";
            this.Opacity = 0;
            this.ShowInTaskbar = false;
            this.Text = "Translate Settings Log";
            this.Activated += new System.EventHandler(this.TranslateSettings_Activated);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.TranslateSettings_Closing);
            this.Load += new System.EventHandler(this.TranslateSettings_Load);
            ((System.ComponentModel.ISupportInitialize)(this.Status)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// Shown when no /client value was given; it replaces the log text and caption and relabels
		/// the button Exit.
		/// </summary>
		private void Usage()
		{
			btn_ok.Text = "Exit";

			String szMsg = "TranslateSettings  /d<dest> /c<ContentDir> {/v<var=val>\r\n\r\n";

			szMsg += "\t\t<dest>\t\t- SmartSystems Destination\r\n";
			szMsg += "\t\t<ContentDir>\t\t- Full path to directory that contains a Settings.xml file\r\n";
			szMsg += "\t\t<var=val>\t- Optional - Name value pairs\r\n";

			tb_main.Text = szMsg;

			this.Text = "Usage";

		}

        /// <summary>
        /// Check a string to see if all characters are alphabetic 
        /// (English alphabet only)
        /// </summary>
        /// <param name="strToCheck">String to check</param>
        /// <returns>True if all characters are alphabetic, false otherwise.</returns>
        public bool IsAlpha(string strToCheck)
        {
            // The pattern matches any character outside a-z and A-Z, so "abc1" returns false and
            // an empty string returns true because nothing matches.
            Regex objAlphaPattern = new Regex("[^a-zA-Z]");
            return !objAlphaPattern.IsMatch(strToCheck);
        }

        public bool IsAlphaNumeric(string strToCheck)
        {
            // Same test with digits allowed: "ab12" gives true, "a-b" gives false, and an empty
            // string gives true.
            Regex objAlphaNumericPattern = new Regex("[^a-zA-Z0-9]");
            return !objAlphaNumericPattern.IsMatch(strToCheck); 	
        }

		/// <summary>
		/// Parses the switches in order, so a later copy of a switch overrides an earlier one, then
		/// loads Settings.xml and replaces m_xd with the transformed document; each failure writes
		/// a message to the log and returns before sending anything.
		/// </summary>
		private void TranslateSettings_Load(object sender, System.EventArgs e)
		{
            // Transform files are looked up beside the executable rather than in the working
            // directory.
            m_AppDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            m_TransformFileName = m_AppDir + "\\" + TRANSFORM_FILE;

            foreach (String szArg in Environment.GetCommandLineArgs())
            {
                if (szArg == ARG_FOLDER)
                {
                    m_fFolderMode = true;
                    this.WindowState = FormWindowState.Minimized;
                }
                else
                    if (szArg.StartsWith("/v"))	// Replacement variables
                    {
                        String[] as1;

                        // Splitting with a limit of 2 keeps any later '=' in the value, so
                        // "/vA=b=c" gives key "%A%" and value "b=c".
                        as1 = szArg.Split(new char[] { '=' }, 2);
                        // "/vName=Value" is stored under the key "%Name%", the same shape
                        // fc_OnOkPressed gives prompted fields, so both kinds are substituted by
                        // one plain text Replace over the settings XML; the value is escaped for it.
                        string key = "%" + as1[0].Substring(2) +"%";

                        // A second "/v" with the same name keeps the last value, and an argument
                        // with no '=' is skipped.
                        if (as1.Length > 1)
                            m_htReplacementStrings[key] = System.Security.SecurityElement.Escape(as1[1]);
                    }
                    else
                        if (szArg.StartsWith(ARG_PATH)) // grab the settings from the XML file provided
                        {
                            // The file path follows the switch directly, so "/pathC:\t\m.xml"
                            // gives "C:\t\m.xml".
                            string xmlPath = szArg.Substring(ARG_PATH.Length);
                            // The message file is deleted once it has been read; if Load throws,
                            // the file stays, the exception leaves this handler and later switches
                            // are not read.
                            docMessage.Load(xmlPath);
                            System.IO.File.Delete(xmlPath);

                            if ( m_szContentDir == null || m_szContentDir == String.Empty)
                            {	// if the content directory wasnt passed on the cmd line, use the folder path in the field
                                XmlNode n = docMessage.SelectSingleNode("//Group/Field[@Name='RootDirectory']");
                                if (n != null)
                                    m_szContentDir = n.InnerText;
                            }

                            /* if the document has a device list, we are working on a folder.
                             * We'll splice in this devices settings from the settings.xml in the next method.
                             */
                            XmlNode dropDeviceList = docMessage.SelectSingleNode("//Group[@Name='DeviceList']");
                            // The folder transform is chosen here, so its file name depends on
                            // where /path appears relative to nothing else; the last /path seen
                            // decides it.
                            if (dropDeviceList != null)
                                dropIsOnFolder = true;
                            if (dropIsOnFolder)
                                m_TransformFileName = m_AppDir + "\\" + TRANSFORM_FILE_FOLDER;

                        }
                        else
                            if (szArg.StartsWith(ARG_ACTION))
                            {
                                m_szAction = szArg.Substring(ARG_ACTION.Length);
                            }
                            else
                                if (szArg.StartsWith(ARG_CORE))
                                {
                                    m_szDestCoreName = szArg.Substring(ARG_CORE.Length);
                                }
                                else
                                    if (szArg.StartsWith(ARG_CLIENT))
                                    {
                                        m_szDestAppName = szArg.Substring(ARG_CLIENT.Length);
                                    }
            }

            // Folder mode keeps the form hidden; otherwise the log window is made visible.
            if (m_fFolderMode)
                this.Visible = false;
            else
                this.Visible = true;
            // Without a destination application there is nothing to send, so the handler stops
            // before loading any settings.
            if (m_szDestAppName == null || m_szDestAppName == String.Empty)
            {
                Usage();
                return;
            }

            // A content directory of "C:\Data" gives "C:\Data\Settings.xml".
            m_SettingsFileName = m_szContentDir + "\\" + SETTINGS_FILE;

            // make sure they pointed to the file
            try
            {
                // Any load error, whether the file is missing or the XML is malformed, takes the
                // same path below.
                m_xd.Load(m_SettingsFileName);
            }
            catch
            {
              tb_main.Text = "File - " + m_SettingsFileName;
              this.Text = " Missing or invalid!!!";
              btn_ok.Text = "Exit";
              return;
            }
            

            // read in the settings and apply the transform for local variables
            XslCompiledTransform tfSettings = new XslCompiledTransform();
            try
            {
                // If the transform cannot be loaded, m_xd keeps the untransformed Settings.xml.
                tfSettings.Load(m_TransformFileName);
            }
            catch(XmlException ex)
            {
                tb_main.Text = "Could not load XSL transform: " + m_TransformFileName + "\n\n" + ex.Message;
                return;
            }
            catch (XsltException ex)
            {
                tb_main.Text = "Could not process the XSL: " + m_TransformFileName + "\n\n" + ex.Message + 
                                "\nOn line " + ex.LineNumber + " @ " + ex.LinePosition;
                return;
            }

            // fix it with the xslt and dump to memory
            StringBuilder builder = new StringBuilder();
            System.Xml.XmlWriterSettings writerSettings = new System.Xml.XmlWriterSettings();
            // The transform output is written into the StringBuilder so it can be reloaded from
            // memory without a temporary file.
            System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(builder, writerSettings);
            try
            {
                tfSettings.Transform(m_xd, writer);
            }
            catch (XmlException ex)
            {
                tb_main.Text = "Could not perform transform\n\n" + ex.Message;
                return;
            }
            // Closing flushes the writer; without it the builder could hold incomplete XML when it
            // is reloaded.
            writer.Close();
            // reload it from memory
            m_xd.LoadXml(builder.ToString());
			
		}

        /// <summary>
        /// Command 1 to ShowWindowAsync is SW_SHOWNORMAL; in SetWindowPos the handle -1 is
        /// HWND_TOPMOST and flags 3 are SWP_NOSIZE and SWP_NOMOVE, so the zero position and size
        /// are ignored.
        /// </summary>
        public static void HandleRunningInstance(Process instance)
        {
            ShowWindowAsync(instance.MainWindowHandle, 1);
            SetForegroundWindow(instance.MainWindowHandle);
            IntPtr topMostHandle = new IntPtr(-1);
            SetWindowPos(instance.MainWindowHandle, topMostHandle, 0, 0, 0, 0, 3);
        }

		/// <summary>
		/// Every exception is swallowed and Cancel is never set, so closing always goes ahead even
		/// if the disconnect fails.
		/// </summary>
		private void TranslateSettings_Closing(object sender, System.ComponentModel.CancelEventArgs args)
		{
			try
			{
                Visible = false;
				
				m_fExiting = true;
                // This handler runs on the UI thread, so the panel is set directly without
                // SetText.
                statusBar1.Panels[0].Text = "Disconnecting from SmartSystems...";
				SetMessageText("Disconnecting...");

                ss.Disconnect();

				if(m_SendThread != null)
				{
					m_SendThread.Abort();
					m_SendThread.Join();
				}
			}
			catch(Exception){}
		}

        /// <summary>
        /// Runs on every activation, so the connection is attempted each time the form becomes
        /// active.
        /// </summary>
        private void TranslateSettings_Activated(object sender, EventArgs e)
        {
            // Init() in ss.Connect(), 1000 is the timeout (in ms) for the Init() call in the API 
            uint RC = ss.Connect(1000);
            
            // The return code is shown in hex padded to four digits, so 5 appears as "Connect rc
            // 0x0005".
            statusBar1.Panels[0].Text = String.Format("Connect rc 0x{0:X4}\r\n",RC);

            // Any nonzero code ends the program before prompting or sending.
            if (RC != 0)
            {
                MessageBox.Show("Unable to open Connection to SmartSystems", "SmartSystems ActiveSync Monitor");
                System.Windows.Forms.Application.Exit();
                return;
            }

            // closed back up on Activation - don't prompt for fields or
            // re-submit settings.xml
            if (!fOnce && !dropIsOnFolder)
            {
                // This snapshot is overwritten in fc_OnOkPressed before it is used for
                // substitution.
                xmlSettings = m_xd.OuterXml;
                fOnce = true;
                m_xd.PreserveWhitespace = false;

                this.tb_main.Text += "Checking for prompted values\r\n";

                fc.Icon = this.Icon;
                fc.Text = "Modify Settings";
                fc.StartPosition = FormStartPosition.WindowsDefaultLocation;
                // Closing the prompt form disposes this form as well.
                fc.FormClosing += new FormClosingEventHandler(fc_FormClosing);

                // DeviceUnique is removed from every field, so it never reaches the saved
                // settings.
                XmlNodeList nl = m_xd.SelectNodes("//Field[@DeviceUnique='true']");
                if (nl != null)
                {
                    foreach (XmlElement v in nl)
                        v.RemoveAttribute("DeviceUnique");
                }

                // look for prompted values
                prompts = m_xd.SelectNodes("//Field[@Prompt='true']");
                if (prompts != null)
                {
                    foreach (System.Xml.XmlElement e1 in prompts)
                    {
                        e1.RemoveAttribute("DeviceUnique");
                        // The field's Path later serves as the key for reading the entered value
                        // back in fc_OnOkPressed.
                        string fieldName = e1.GetAttribute("Name");
                        string fieldCurrentValue = e1.InnerText;
                        string fieldPath = e1.GetAttribute("Path");
                        string fieldType = e1.GetAttribute("Type");

                        if (fieldType != null)
                        {
                            fc.AddField(fieldName, fieldPath, fieldCurrentValue, fieldType);
                        }
                    }
                }
                // No prompted fields means nothing to ask, so the settings are sent at once, with
                // the /v values put in place by fc_OnOkPressed.
                if (prompts.Count > 0)
                {
                    // Show is not modal, so Activated returns while the prompt form stays open.
                    fc.Complete();
                    fc.Show();
                }
                else
                {
                    // nothing to prompt
                    fc_OnOkPressed(this, EventArgs.Empty);
                }
            }
            else
                if (dropIsOnFolder) PrepareAndSendMessage();
        }

        void fc_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.Dispose();
        }

        /// <summary>
        /// Puts a "%Name%" placeholder into each prompted field, records the entered value under
        /// that key, then replaces every key in the whole settings text. For example, field "Ssid"
        /// with entry "Lab" becomes "%Ssid%" and then "Lab".
        /// </summary>
        void fc_OnOkPressed(object sender, EventArgs e)
        {

            // Hides the prompt form instead of closing it, because closing it would dispose this
            // form through fc_FormClosing.
            fc.Visible = false;

            foreach (System.Xml.XmlElement e1 in prompts)
            {
                string fieldName = e1.GetAttribute("Name");
                // Values are found by the field's Path attribute, matching the path given to
                // AddField.
                string value = fc.GetFieldStringValue(e1.GetAttribute("Path"));
                string key = "%" + fieldName + "%";
                e1.InnerText = key;
                m_htReplacementStrings[key] = value;
            }

            // Serialized after the placeholders are set so that the text replacement below can
            // find them.
            xmlSettings = m_xd.OuterXml;

            this.tb_main.Text += "Substituting the replacement variables\r\n";

            // replace the contents
            if (m_htReplacementStrings.Keys.Count > 0)
            {
                foreach (string key in m_htReplacementStrings.Keys)
                {
                    string val = (string)m_htReplacementStrings[key];
                    // The replacement is ordinal and case-sensitive, and it also hits matching
                    // text in attributes; Hashtable order is not defined, so a value that contains
                    // another key may or may not be replaced.
                    xmlSettings = xmlSettings.Replace(key, val);
                }
            }
        
            // Replace works on raw text; the entered values come escaped from GetFieldStringValue
            // and the /v values were escaped in Load, so the result reloads as XML.
            m_xd.LoadXml(xmlSettings);
            tb_main.Text += "Sending message - " + m_szAction + " to " + m_szDestCoreName + ":" + m_szDestAppName + "\r\n\r\n";

            PrepareAndSendMessage();
        }

        void fc_OnCancelPressed(object sender, EventArgs e)
        {
            this.Dispose();
        }

        /// <summary>
        /// Saves m_xd to a subdirectory of the content directory, points the message's
        /// RootDirectory there and sends the message synchronously on the calling thread. For
        /// example, "C:\Data" with IqCoreName "CORE1" gives "C:\Data\CORE1\settings.xml".
        /// </summary>
        private void PrepareAndSendMessage()
        {
            // Used as the subdirectory name when the message has no IqCoreName field.
            String dirName = "SubDir";

            /* Create a temp directory for the packet and the settings.xml.
             * create this new directory under the chosen directory
             */
            XmlNode node = docMessage.SelectSingleNode("//Field[@Name='IqCoreName']");
            if (node != null)
            {	// use the current core name to build the channel name
                dirName = node.InnerText;
            }

            String newDirName = m_szContentDir + "\\" + dirName;
            // CreateDirectory does nothing if the directory already exists, so repeated sends
            // reuse it.
            System.IO.Directory.CreateDirectory(newDirName);

            string newFilename = newDirName + "\\settings.xml";

            System.IO.FileInfo fileInfo = new System.IO.FileInfo(newFilename);
            // FileMode.Create truncates any settings.xml left by an earlier run.
            var fs = fileInfo.Open(System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
            var sw = new System.IO.StreamWriter(fs);
            System.Xml.XmlTextWriter xtwNewFile = new System.Xml.XmlTextWriter(sw);
            m_xd.Save(xtwNewFile);
            // Closing the XML writer flushes and closes the underlying stream before the core is
            // told about the file.
            xtwNewFile.Close();

            /* Setting this attribute tells the core that the settings file is a temporary file and should be deleted
             * after processing. 
             */
            node = docMessage.SelectSingleNode("//Field[@Name='RootDirectory']");
            if (node != null)
            {	// set the directory to use for this message
                // The field now points at the new subdirectory instead of the original content
                // directory.
                node.InnerText = newDirName;

                // attribute to delete this directory
                XmlAttribute a = docMessage.CreateAttribute("TempFolder");
                a.Value = "true";
                node.Attributes.Append(a);
            }

            // Serialized after the RootDirectory edit so the sent message carries the new path.
            m_MessageToSend = docMessage.OuterXml;

            m_MsgRecved = new System.Text.StringBuilder();
            // Setting Length pads the builder with 4096 null characters.
            m_MsgRecved.Length = 4096; // makes buffer big enough for response from core

            SetMessageText("Sending DoAction - " + m_szAction + " message\r\n");
            SetMessageText(m_MessageToSend);
            ss.ActionTimeout = m_uiTimeout;

            // DoAction blocks until the core replies or the timeout runs out; a return of 0 is
            // treated as success.
            uint uiRC = ss.DoAction(m_szDestCoreName, m_szAction, m_MessageToSend, m_MsgRecved, m_szDestAppName);

            // In folder mode this sleep blocks the calling thread for five seconds, which is the
            // UI thread when the call comes from Activated or fc_OnOkPressed.
            if (m_fFolderMode) 
                Thread.Sleep(5000);
            if (m_fExiting == false)
            {
                // The code is logged in hex without padding, so 0 appears as "0".
                SetMessageText("Sent DoAction - " + m_szAction + " message, rc = " + uiRC.ToString("X"));
                SetMessageText(m_MsgRecved.ToString());

                if (uiRC != 0)
                {  // error - leave directory alone so it can be paste to us if needed
                    // After a failure, folder mode waits ten more seconds so the log stays
                    // available before the form is disposed.
                    if (m_fFolderMode) Thread.Sleep(10000);
                }
                else
                {
                    SetMessageText("Message sent.");
                }

                // main thread may have closed this already - don't do it again
                if (m_fFolderMode) Dispose();
            }
        }

        /// <summary>
        /// Application.Exit closes the open forms, which runs TranslateSettings_Closing and its
        /// Disconnect.
        /// </summary>
        private void btn_ok_Click(object sender, EventArgs e)
        {
            m_fExiting = true;
            System.Windows.Forms.Application.Exit();
        }
	}
}
