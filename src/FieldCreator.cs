/*
 * Reads command-line arguments, loads Settings.xml from a content directory, converts it with an
 * XSL transform and sends the result as a DoAction message over an SS_ApiEx connection.
 * FieldCreator_Load drives the whole sequence: it parses the arguments, loads and transforms the
 * settings, connects, and then either builds a form of editable fields or sends at once. Each
 * Field marked Prompt='true' gets a label and a value control, placed at a shared running vertical
 * position and keyed by its backslash path. On OK, button_ok_Click turns each prompted element's
 * text into a %path% token and substitutes the edited values and any /v values into the document
 * text. PrepareAndSendMessage then writes the settings to a subfolder, points the message's
 * RootDirectory at it, sends it, disconnects and disposes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Net;
using System.Windows.Forms;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using System.Xml;
using System.Xml.Xsl;
using System.Collections;
using System.IO;
using System.Threading;
using System.Xml.XPath;

using Intermec.DeviceManagement.SmartSystem;

namespace Intermec.Application.SmartSystems.TranslateSettings
{
    /// <summary>
    /// The form's own fields hold all state for one run; the process builds one instance and runs
    /// it as the main form.
    /// </summary>
    public class FieldCreator : System.Windows.Forms.Form
        {
            private const string TRANSFORM_FILE = "TranslateSettings.xsl";
            private const string TRANSFORM_FILE_SINGLE = "TranslateSettings.xsl";
            /// <summary>
            /// Replaces the default transform in FieldCreator_Load when the /path message contains
            /// a Group named DeviceList.
            /// </summary>
            private const string TRANSFORM_FILE_FOLDER = "TranslateSettingsForMiltipleDevices.xsl";
            private const string SETTINGS_FILE = "Settings.xml";
            /// <summary>
            /// Only /folder must match a whole argument; the other prefixes have their value
            /// appended directly with no separator, so "/coreHOST" yields "HOST".
            /// </summary>
            private const string ARG_FOLDER = "/folder";
            private const string ARG_PATH = "/path";
            private const string ARG_ACTION = "/action";
            private const string ARG_CORE = "/core";
            private const string ARG_CLIENT = "/client";
            private const string ARG_UNIQUE_ID = "/uniqueId";
            private const string SS_ROOT_PATH_KEY = @"SOFTWARE\Intermec\SmartSystem";
            private const string SS_ROOT_PATH_VALUE = "SmartSystemPath";
            private const string m_szIQ_CORE_NAME = @"%IQ_CORE_NAME%";            
            private const string m_szTRUE_FALSE = @"%True_False%";     
			
			/// <summary>
			/// Handed to ss.ActionTimeout right before DoAction in PrepareAndSendMessage.
			/// </summary>
			private uint m_uiTimeout = 60;
            private string m_AppDir = "";
            /// <summary>
            /// Destination core for DoAction unless a /core argument replaces it.
            /// </summary>
            private string m_szDestCoreName = "LOCALHOST";
            /// <summary>
            /// Set only by /client; when it stays null or empty, FieldCreator_Load shows Usage and
            /// stops before any file is read.
            /// </summary>
            private string m_szDestAppName;
            /// <summary>
            /// Filled from the RootDirectory field of the /path message; Settings.xml is read from
            /// here and the output subfolder is created beneath it.
            /// </summary>
            private string m_szContentDir = "";
            private string m_szAction = "";
            /// <summary>
            /// Passed to the transform as the UniqueID parameter unless /uniqueId gives another
            /// value.
            /// </summary>
            private string m_szDeviceUniqueID = "xxxxxxxxxxxx";
            private string m_MessageToSend = "";
            private StringBuilder m_MsgRecved;
            /// <summary>
            /// Maps a "%token%" to its replacement text; /v arguments and prompted fields both add
            /// entries, and all are applied to the settings text in one pass on OK.
            /// </summary>
            private Hashtable m_htReplacementStrings = new Hashtable();

            /// <summary>
            /// Starts true and /folder only sets it true again; it hides the form in
            /// FieldCreator_Load and adds a five second pause after DoAction.
            /// </summary>
            private bool m_fFolderMode = true;
            /// <summary>
            /// Holds the settings: first the raw Settings.xml, then the transform output, then the
            /// edited document that is saved and sent.
            /// </summary>
            private XmlDocument m_xd = new XmlDocument();
            /// <summary>
            /// The message loaded from the /path file; its IqCoreName and RootDirectory fields are
            /// read, and RootDirectory is rewritten before the whole document becomes the DoAction
            /// body.
            /// </summary>
            private XmlDocument docMessage = new XmlDocument();

			/// <summary>
			/// Created and initialised in the constructor, connected in FieldCreator_Load, and
			/// disconnected by Cancel or after sending.
			/// </summary>
			private SS_ApiEx ss;
            private Thread m_SendThread;

            private string m_SettingsFileName;
            private string m_TransformFileName;

            /// <summary>
            /// True when the message has a DeviceList group; it selects the multi-device transform
            /// and skips the prompt form so the settings are sent directly.
            /// </summary>
            private bool dropIsOnFolder = false;
            private string xmlSettings;            
            /// <summary>
            /// The same element list is walked twice: in FieldCreator_Load to build controls and in
            /// button_ok_Click to read them back, so path order and keys match.
            /// </summary>
            private XmlNodeList prompts;
            /// <summary>
            /// Keeps the prompt-building block in FieldCreator_Load from running more than once.
            /// </summary>
            private bool fOnce = false;
            /// <summary>
            /// Widest label and widest value control seen so far; Complete adds them to size the
            /// panel.
            /// </summary>
            private int m_MaxLabelWidth = 0;
            private int m_MaxValueWidth = 0;
            /// <summary>
            /// Incremented before each value control and then for OK and Cancel, so tab order
            /// follows the order in which fields are created.
            /// </summary>
            private int m_TabIndex = 0;

            private int m_iVSpacing = 40;
            private int m_iHSpacing = 10;
            /// <summary>
            /// The y position of the next row. CreateLabel advances it by the label height plus 5
            /// and IncrementVerticalPosition adds 40, so a label 13 pixels high starting at 10 puts
            /// the next row at 68.
            /// </summary>
            private int m_iVerticalPosition = 10;
            /// <summary>
            /// Replaced in the constructor by the system scroll bar width and added to combo box
            /// widths so the drop-down arrow is counted.
            /// </summary>
            private int m_iVertSBW = 10;
            public int VerticalPosition { get { return m_iVerticalPosition; } }

            /// <summary>
            /// Both dictionaries are keyed by field path; a repeated path overwrites the entry
            /// while the earlier control stays on the panel.
            /// </summary>
            private Dictionary<string, Control> m_names = new Dictionary<string, Control>();
            private Dictionary<string, Control> m_values = new Dictionary<string, Control>();

            private Panel panelMain;
            private Panel panelBottom;
            private Button b_ok;
            private Button b_Cancel;
            private ToolTip toolTipMain;
            private IContainer components;

            /// <summary>
            /// The client is named from the process id in hexadecimal, so process 4660 becomes
            /// "XltSets1234". Init receives the UTF-8 bytes of the key constant and must run before
            /// the Connect call in FieldCreator_Load.
            /// </summary>
            public FieldCreator()
            {
                m_iVertSBW = SystemInformation.VerticalScrollBarWidth;
                InitializeComponent();
                this.Name= "FieldCreator";
                this.Load += new EventHandler(FieldCreator_Load);
                string clientName = "XltSets" + Process.GetCurrentProcess().Id.ToString("x");

                ss = new SS_ApiEx(clientName);
                byte[] pubKey = Encoding.UTF8.GetBytes("YOUR_SMARTSYSTEMS_PUBLIC_KEY");
                ss.Init(pubKey);
            }

            /// <summary>
            /// Any exception that propagates out of Run is shown in a message box and the process
            /// then ends.
            /// </summary>
            [STAThread]
            static void Main() 
            {
                try
                {
                    System.Windows.Forms.Application.EnableVisualStyles();
                    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                    System.Windows.Forms.Application.Run(new FieldCreator());
                }
                catch (Exception e) 
                {
                    MessageBox.Show(e.Message, "TranslateSettings", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            /// <summary>
            /// Shown when no /client argument is given; FieldCreator_Load returns right after it.
            /// </summary>
            private void Usage()
            {
                string szMessage = "TranslateSettings  /d<dest> /c<ContentDir> {/v<var=val>\r\n\r\n";
                szMessage += "\t\t<dest>\t\t- SmartSystems Destination\r\n";
                szMessage += "\t\t<ContentDir>\t\t- Full path to directory that contains a Settings.xml file\r\n";
                szMessage += "\t\t<var=val>\t- Optional - Name value pairs\r\n";
                System.Windows.Forms.MessageBox.Show(szMessage, "Usage");
            }

            /// <summary>
            /// The label shows the path, not the name. The position is advanced here, before the
            /// value control is made, so each value control sits beneath its label.
            /// </summary>
            public void CreateLabel(string name, string path)
            {
                Label lbl = new Label();
                lbl.AutoSize = true;
                lbl.Text = path;
                lbl.Location = new System.Drawing.Point(m_iHSpacing, m_iVerticalPosition);
                lbl.Name = "label" + m_iVerticalPosition;
                lbl.TabIndex = 0;
                lbl.Visible = true;
                this.panelMain.Controls.Add(lbl);
                m_MaxLabelWidth = (m_MaxLabelWidth >= lbl.Width) ? (m_MaxLabelWidth) : (lbl.Width);
                m_names[path] = lbl;
                m_iVerticalPosition += lbl.Height + 5;
            }           

            /// <summary>
            /// The x position 176 is provisional; Complete moves every value control to the left
            /// margin. The tooltip shows the field path.
            /// </summary>
            public void CreateTextBox(string name, string path, string defaultValue)
            {
                TextBox txt = new TextBox();
                txt.Location = new System.Drawing.Point(176, m_iVerticalPosition);
                txt.Name = "textBox" + m_iVerticalPosition;
                txt.Size = new System.Drawing.Size(128, 20);
                txt.TabIndex = ++m_TabIndex;
                txt.Text = defaultValue;
                txt.Visible = true;
                this.toolTipMain.SetToolTip(txt,path);
                m_values[path] = txt;
                panelMain.Controls.Add(txt);
                m_MaxValueWidth = (m_MaxValueWidth >= txt.Width) ? (m_MaxValueWidth) : (txt.Width);
            }

            /// <summary>
            /// Tag keeps the raw default so GetFieldStringValue can write the value back in the
            /// same form. "true" in any case is parsed as a boolean; failing that, an integer 1
            /// checks the box, and any other text such as "2" or "yes" leaves it unchecked.
            /// </summary>
            public void CreateCheckBox(string name, string path, string defaultValue)
            {
                CheckBox chkBox = new CheckBox();
                chkBox.Tag = defaultValue;
                bool bDefault = false;
                try {
                    bDefault = System.Convert.ToBoolean(defaultValue);
                }
                catch {
                    try {
                        int iDefault = System.Convert.ToInt32(defaultValue);
                        if (iDefault == 1)
                            bDefault = true;
                    }
                    catch {
                        
                    }
                }

                chkBox.Location = new System.Drawing.Point(176, m_iVerticalPosition);
                chkBox.Name = "checkBox" + m_iVerticalPosition;
                chkBox.Size = new System.Drawing.Size(128, 20);
                chkBox.TabIndex = ++m_TabIndex;
                chkBox.Checked = bDefault;
                chkBox.Visible = true;
                this.toolTipMain.SetToolTip(chkBox, path);
                m_values[path] = chkBox;
                panelMain.Controls.Add(chkBox);
                m_MaxValueWidth = (m_MaxValueWidth >= chkBox.Width) ? (m_MaxValueWidth) : (chkBox.Width);
            }

        /// <summary>
        /// The Validating handler keeps focus on the control until its text parses as an IP
        /// address; Cancel has CausesValidation off, so the form can still be left.
        /// </summary>
        public void CreateIpAddressTextBox(string name, string path, string defaultValue)
        {
            IPAddressControlLib.IPAddressControl ipAddressControl = new IPAddressControlLib.IPAddressControl();
            ipAddressControl.Location = new System.Drawing.Point(176, m_iVerticalPosition);
            ipAddressControl.Name = "ipAddressTextBox" + m_iVerticalPosition;
            ipAddressControl.Size = new System.Drawing.Size(128, 20);
            ipAddressControl.TabIndex = ++m_TabIndex;
            ipAddressControl.Text = defaultValue;
            ipAddressControl.Visible = true;
            this.toolTipMain.SetToolTip(ipAddressControl, path);
            m_values[path] = ipAddressControl;
            panelMain.Controls.Add(ipAddressControl);
            m_MaxValueWidth = (m_MaxValueWidth >= ipAddressControl.Width) ? (m_MaxValueWidth) : (ipAddressControl.Width);
            ipAddressControl.Validating += new System.ComponentModel.CancelEventHandler(tbIpAddress_Validating);
        }

        /// <summary>
        /// Uses the same parse as address fields, so any text accepted as an IP address passes;
        /// only the error message differs.
        /// </summary>
        public void CreateIpSubnetTextBox(string name, string path, string defaultValue)
        {
            IPAddressControlLib.IPAddressControl ipSubnetControl = new IPAddressControlLib.IPAddressControl();
            ipSubnetControl.Location = new System.Drawing.Point(176, m_iVerticalPosition);
            ipSubnetControl.Name = "ipSubnetTextBox" + m_iVerticalPosition;
            ipSubnetControl.Size = new System.Drawing.Size(128, 20);
            ipSubnetControl.TabIndex = ++m_TabIndex;
            ipSubnetControl.Text = defaultValue;
            ipSubnetControl.Visible = true;
            this.toolTipMain.SetToolTip(ipSubnetControl, path);
            m_values[path] = ipSubnetControl;
            panelMain.Controls.Add(ipSubnetControl);
            m_MaxValueWidth = (m_MaxValueWidth >= ipSubnetControl.Width) ? (m_MaxValueWidth) : (ipSubnetControl.Width);
            ipSubnetControl.Validating += new System.ComponentModel.CancelEventHandler(tbIpSubnet_Validating);
        }

        /// <summary>
        /// Validated the same way as address fields, with a router-specific message.
        /// </summary>
        public void CreateIpRouterTextBox(string name, string path, string defaultValue)
        {
            IPAddressControlLib.IPAddressControl ipRouterControl = new IPAddressControlLib.IPAddressControl();
            ipRouterControl.Location = new System.Drawing.Point(176, m_iVerticalPosition);
            ipRouterControl.Name = "ipRouterTextBox" + m_iVerticalPosition;
            ipRouterControl.Size = new System.Drawing.Size(128, 20);
            ipRouterControl.TabIndex = ++m_TabIndex;
            ipRouterControl.Text = defaultValue;
            ipRouterControl.Visible = true;
            this.toolTipMain.SetToolTip(ipRouterControl, path);
            m_values[path] = ipRouterControl;
            panelMain.Controls.Add(ipRouterControl);
            m_MaxValueWidth = (m_MaxValueWidth >= ipRouterControl.Width) ? (m_MaxValueWidth) : (ipRouterControl.Width);
            ipRouterControl.Validating += new System.ComponentModel.CancelEventHandler(tbIpRouter_Validating);
        }

        /// <summary>
        /// Setting e.Cancel stops focus from moving on, and with it the OK click, until the text is
        /// valid.
        /// </summary>
        private void tbIpAddress_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Control ipAddressControl = (Control)sender;
            string str = ipAddressControl.Text;
            IPAddress ip;
            bool result = IPAddress.TryParse(str, out ip);
            if (!result)
            {
                MessageBox.Show(this, "Please enter a valid IP address.", "Invalid IP Address");
                ipAddressControl.Focus();
                e.Cancel = true;
            }
        }

        private void tbIpRouter_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Control ipRouterControl = (Control)sender;
            string str = ipRouterControl.Text;
            IPAddress ip;
            bool result = IPAddress.TryParse(str, out ip);
            if (!result)
            {
                MessageBox.Show(this, "Please enter a valid router IP address.", "Invalid IP Address");
                ipRouterControl.Focus();
                e.Cancel = true;
            }
        }

        private void tbIpSubnet_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Control ipSubnetControl = (Control)sender;
            string str = ipSubnetControl.Text;
            IPAddress ip;
            bool result = IPAddress.TryParse(str, out ip);
            if (!result)
            {
                MessageBox.Show(this, "Please enter a valid subnet mask.", "Invalid IP Address");
                ipSubnetControl.Focus();
                e.Cancel = true;
            }
        }

            /// <summary>
            /// SelectedIndex 0 requires at least one value; an empty array throws. The first item
            /// is preselected and no tooltip is set.
            /// </summary>
            public void CreateListBox(string name, string path, string[] Values)
            {
                ComboBox listBox = new ComboBox();
                listBox.Location = new System.Drawing.Point(176, m_iVerticalPosition);
                listBox.Name = "comboBox" + m_iVerticalPosition;
                listBox.Size = new System.Drawing.Size(128,20);
                listBox.TabIndex = ++m_TabIndex;                
                foreach (string ithValue in Values)
                {
                    listBox.Items.Add(ithValue);
                }
                listBox.Visible = true;
                listBox.SelectedIndex = 0;
                listBox.AllowDrop = true;
                m_values[path] = listBox;
                panelMain.Controls.Add(listBox);
                m_MaxValueWidth = (m_MaxValueWidth >= listBox.Width) ? (m_MaxValueWidth) : ((listBox.Width + m_iVertSBW));
            }

            public void IncrementVerticalPosition()
            {
                m_iVerticalPosition += m_iVSpacing;
            }

            /// <summary>
            /// Throws KeyNotFoundException when no control was registered under the path. Check
            /// boxes whose default was "0" or "1" give back "1" or "0"; any other default gives
            /// "True" or "False", so a default of "true" comes back as "True".
            /// </summary>
            public string GetFieldStringValue(string name)
            {
                Control ctl = m_values[name];
                if (ctl is CheckBox)
                {                
                    object oDefault = ctl.Tag;
                    if((string)oDefault == "0" || (string)oDefault =="1")
                    {
                        if(((CheckBox)ctl).Checked)
                            return "1";
                        else
                            return "0";
                    }
                    else
                        return ((CheckBox)ctl).Checked.ToString();
                }
                // Writing through XmlTextWriter.WriteString escapes markup characters, e.g. "a<b"
                // becomes "a&lt;b". The value can then be spliced into OuterXml in button_ok_Click
                // and still reload as XML.
                StringBuilder val = new StringBuilder();
                XmlTextWriter writer = new XmlTextWriter(new StringWriter(val));
                writer.WriteString(ctl.Text);
                return val.ToString();
            }

            /// <summary>
            /// The type is matched case-insensitively by prefix, so "IPAddress", "IpSubnetMask" and
            /// "Boolean" pick their controls and any other text, including an empty one, gives a
            /// text box.
            /// </summary>
            public void AddField(string name, string path, string value, string type)
            {
                CreateLabel(name, path);
                if (type.ToLower().StartsWith("ipaddress"))
                {
                    CreateIpAddressTextBox(name, path, value);
                }
                else if (type.ToLower().StartsWith("ipsubnet"))
                {
                    CreateIpSubnetTextBox(name, path, value);
                }
                else if (type.ToLower().StartsWith("iprouter"))
                {
                    CreateIpRouterTextBox(name, path, value);
                }
                else if (type.ToLower().StartsWith("bool"))
                {
                    CreateCheckBox(name, path, value);
                }
                else
                {
                    CreateTextBox(name, path, value);//Default to Text box
                }
                IncrementVerticalPosition();
            }
            /// <summary>
            /// Builds a label and a combo box of the given choices for one path.
            /// </summary>
            public void AddField(string name, string path, string[] values)
            {
                CreateLabel(name, path);               
                    CreateListBox(name, path, values);
                IncrementVerticalPosition();
            }

            /// <summary>
            /// Must run after the last field is added. A 120-pixel label column and 128-pixel
            /// values give a panel 120 + 128 + 30 = 278 wide; the height covers all rows plus the
            /// OK button and 10 pixels.
            /// </summary>
            public void Complete()
            {
                foreach (KeyValuePair<string, Control> ctl in m_values)
                {
                    Control c = ctl.Value;
                    c.Location = new System.Drawing.Point(m_iHSpacing, c.Location.Y);
                }
                b_ok.TabIndex = ++m_TabIndex;
                b_Cancel.TabIndex = ++m_TabIndex;

                panelMain.SetBounds(panelMain.Left, panelMain.Top, m_MaxLabelWidth + m_MaxValueWidth + m_iHSpacing * 3, m_iVerticalPosition + b_ok.Height + 10);
            }


            /// <summary>
            /// Leaves without saving or sending anything.
            /// </summary>
            private void button_Cancel_Click(object sender, EventArgs e)
            {
                ss.Disconnect();
                Dispose();
            }
            /// <summary>
            /// Each prompted element's text becomes a token such as "%\Net\Wifi\SSID%", and the
            /// token is then replaced in the serialized text. The value is already XML-escaped, so
            /// assigning it to InnerText would escape it a second time. The same pass also applies
            /// the /v entries. Also called directly from FieldCreator_Load when there are no
            /// prompted fields.
            /// </summary>
            private void button_ok_Click(object sender, EventArgs e)
            {
                this.Visible = false;
                foreach (XmlElement promptElement in prompts)
                {
                    string path = determinePath(promptElement);
                    string val = GetFieldStringValue(path);
                    string szReplace = "%" + path + "%";
                    promptElement.InnerText = szReplace;
                    m_htReplacementStrings[szReplace] = val;
                } // foreach

                // perform replacements
                xmlSettings = m_xd.OuterXml;
                if (m_htReplacementStrings.Keys.Count > 0)
                {
                    foreach (string key in m_htReplacementStrings.Keys)
                    {
                        string replacement = (string)m_htReplacementStrings[key];
                        xmlSettings = xmlSettings.Replace(key, replacement);
                    }
                }
                // Reloading makes the substituted text the document that PrepareAndSendMessage
                // saves.
                m_xd.LoadXml(xmlSettings);

                // send it!
                PrepareAndSendMessage();
            }

            /// <summary>
            /// Runs the whole job: arguments, settings load, transform, connect, then either the
            /// prompt form or a direct send.
            /// </summary>
            private void FieldCreator_Load(object sender, EventArgs e)
            {
                // The XSL files are looked up next to the executing module.
                m_AppDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
                m_TransformFileName = m_AppDir + "\\" + TRANSFORM_FILE;

                foreach (string arg in Environment.GetCommandLineArgs())
                {
                    if (arg == ARG_FOLDER)
                    {
                        m_fFolderMode = true;
                        this.WindowState = FormWindowState.Minimized;
                    }
                    else if (arg.StartsWith("/v"))
                    {
                        // A /v argument takes the form /vName=value and becomes the key "%Name%".
                        // The value is escaped for XML, since it is pasted into the settings text.
                        // One without an '=' is skipped; a repeated name keeps the last value.
                        string[] s = arg.Split(new char[] { '=' }, 2);
                        // With the split limited to two parts, "/vA=b=c" becomes key "%A%" with
                        // value "b=c".
                        string szVarKey = "%" + s[0].Substring(2) + "%";
                        if (s.Length > 1)
                            m_htReplacementStrings[szVarKey] = System.Security.SecurityElement.Escape(s[1]);
                    }
                    else if (arg.StartsWith(ARG_PATH))
                    {
                        // The message file is deleted right after loading; a load failure throws
                        // out of this handler before the deletion.
                        string szMessageFile = arg.Substring(ARG_PATH.Length);
                        docMessage.Load(szMessageFile);
                        File.Delete(szMessageFile);

                        // The content directory only comes from the message when it is still
                        // empty.
                        if (m_szContentDir == null || m_szContentDir == string.Empty)
                        {
                            XmlNode rootnode = docMessage.SelectSingleNode("//Group/Field[@Name='RootDirectory']");
                            if (rootnode != null)
                            {
                                this.m_szContentDir = rootnode.InnerText;
                            }
                        }

                        XmlNode devicelistnode = docMessage.SelectSingleNode("//Group[@Name='DeviceList']");
                        if (devicelistnode != null)
                        {
                            this.dropIsOnFolder = true;
                        }

                        if (this.dropIsOnFolder)
                        {
                            this.m_TransformFileName = m_AppDir + "\\" + TRANSFORM_FILE_FOLDER;
                        }
                    }
                    else if (arg.StartsWith(ARG_ACTION))
                    {
                        this.m_szAction = arg.Substring(ARG_ACTION.Length);
                    }
                    else if (arg.StartsWith(ARG_CORE))
                    {
                        this.m_szDestCoreName = arg.Substring(ARG_CORE.Length);
                    }
                    else if (arg.StartsWith(ARG_CLIENT))
                    {
                        this.m_szDestAppName = arg.Substring(ARG_CLIENT.Length);
                    }
                    else if (arg.StartsWith(ARG_UNIQUE_ID))
                    {
                        this.m_szDeviceUniqueID = arg.Substring(ARG_UNIQUE_ID.Length);
                    }
                } // foreach

                if (m_fFolderMode)
                {
                    this.Visible = false;
                }
                else
                {
                    this.Visible = true;
                }

                // Without a destination client the DoAction call cannot be addressed, so nothing
                // else runs.
                if (m_szDestAppName == null || m_szDestAppName == string.Empty)
                {
                    Usage();
                    return;
                }

                // With an empty content directory this becomes "\Settings.xml" at the root of the
                // current drive.
                m_SettingsFileName = m_szContentDir + "\\" + SETTINGS_FILE;
                try
                {
                    m_xd.Load(m_SettingsFileName);
                }
                catch
                {
                    MessageBox.Show("File " + m_SettingsFileName + " is missing or invalid.\r\nThe operation cannot be completed.",
                        "Missing or Invalid File", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Disposing the main form ends the message loop started in Main.
                    this.Dispose();
                    return;
                }

                // Convert settings to Settings.XML format
                XslCompiledTransform transform = new XslCompiledTransform();
                // A transform load failure is reported and the handler returns with the form open
                // and no connection made.
                try {
                    transform.Load(m_TransformFileName);
                }
                catch (XmlException ex) {
                    MessageBox.Show("Could not load XSL transform: " + m_TransformFileName + "\n\n" + ex.Message);
                    return;
                }
                catch (XsltException ex) {
                    MessageBox.Show("Could not process the XSL: " + m_TransformFileName + "\n\n" + ex.Message);
                    return;
                }

                StringBuilder sb = new StringBuilder();
                XmlWriterSettings writerSettings = new XmlWriterSettings();
                XmlWriter writer = XmlWriter.Create(sb,writerSettings);
                XsltArgumentList args = new XsltArgumentList();
                // The parameter uses the empty namespace, so the stylesheet sees it as a plain
                // UniqueID parameter.
                args.AddParam("UniqueID", "", m_szDeviceUniqueID);
                try {
                    // An XmlException during the transform ends the handler silently; other
                    // exception types propagate.
                    transform.Transform(m_xd, args, writer);
                }
                catch(XmlException){
                    return;
                }
                writer.Close();
                // The transform output replaces the raw settings from here on.
                m_xd.LoadXml(sb.ToString());

                // A nonzero result is shown as four hex digits and ends the application.
                uint rc = ss.Connect(1000);
                SetMessageText(string.Format("Connect rc 0x{0:X4}\r\n", rc));
                if (rc != 0)
                {
                    MessageBox.Show("Unable to open Connection to SmartSystems", "SmartSystems ActiveSync Monitor");
                    System.Windows.Forms.Application.Exit();
                    return;
                }

                // Only single-device drops are prompted; folder drops go to the else branch.
                if (!fOnce && !dropIsOnFolder)
                {
                    xmlSettings = m_xd.OuterXml;
                    fOnce = true;
                    m_xd.PreserveWhitespace = false;                    

                    this.Text = "Modify Settings";
                    this.StartPosition = FormStartPosition.WindowsDefaultLocation;                   
                    prompts = m_xd.SelectNodes("//Field[@Prompt='true']");
                    if (prompts != null)
                    {
                        foreach (XmlElement promptElement in prompts)
                        {
                            // These attributes are removed from prompted fields for good, so the
                            // saved settings no longer carry them.
                            promptElement.RemoveAttribute("DeviceUnique");
                            promptElement.RemoveAttribute("Encrypt");
                            string name = promptElement.GetAttribute("Name");
                            string value = promptElement.InnerText;
                            string path = determinePath(promptElement);
                            string type = promptElement.GetAttribute("Type");
                            // A missing Type attribute gives an empty string, which AddField turns
                            // into a text box.
                            if (type != null)
                            {                              
                                AddField(name, path, value, type);
                            }
                        }// foreach
                    } // if
                    // When no prompted fields exist, the /v values are put in place as on OK and the
                    // message is sent at once without showing the form.
                    if (panelMain.Controls.Count > 0)
                    {
                        Complete();
                        // The form is sized to the panel plus room for the button strip and
                        // borders, then capped at 800 by 600, or at the screen size when that is
                        // smaller.
                        this.Height = panelMain.DisplayRectangle.Height + 100;
                        this.Width = panelMain.DisplayRectangle.Width+20;
                        int MaxWidth = (System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Width <= 800 ? System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Width : 800);
                        int MaxHeight = (System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Height <= 600 ? System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Height : 600);

                        if (this.Width > MaxWidth) this.Width = MaxWidth;
                        if (this.Height > MaxHeight) this.Height = MaxHeight;
                        

                        base.Show();                        
                    }
                    else
                    {
                        button_ok_Click(this, EventArgs.Empty);
                    }
                }
                else 
                {
                    // Folder drops are sent with the transformed settings unchanged.
                    if (dropIsOnFolder)
                    PrepareAndSendMessage();
                }
            }

            /// <summary>
            /// The subfolder is named from the message's IqCoreName field, or "SubDir" if absent;
            /// "C:\Content" with "Core1" gives "C:\Content\Core1\settings.xml". CreateDirectory
            /// does nothing when the folder exists, and FileMode.Create truncates an existing file.
            /// </summary>
            private void PrepareAndSendMessage()
            {                
                string IqCoreName = "SubDir";
                XmlNode subdirNode = docMessage.SelectSingleNode("//Field[@Name='IqCoreName']");
                if (subdirNode != null)
                {
                    IqCoreName = subdirNode.InnerText;
                }

                string strPath = m_szContentDir + "\\" + IqCoreName;
                Directory.CreateDirectory(strPath);
                string strSettingsFile = strPath + "\\settings.xml";
                FileInfo f = new FileInfo(strSettingsFile);
                FileStream fs = f.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                StreamWriter swStream = new StreamWriter(fs);
                XmlTextWriter w = new XmlTextWriter(swStream);
                m_xd.Save(w);
                // Closing the writer also closes the stream and the file before the message points
                // to it.
                w.Close();

                // Change root directory to a Temp folder and set the TempFolder attribute to true
                XmlNode rootnode = docMessage.SelectSingleNode("//Field[@Name='RootDirectory']");
                // RootDirectory now names the subfolder and carries TempFolder="true"; without
                // that field the message is sent with the directory unchanged.
                if (rootnode != null)
                {
                    rootnode.InnerText = strPath;
                    //WRITE OUT TempFolder ATTRIBUTE TO RootDirectory NODE
                    XmlAttribute newAttr = docMessage.CreateAttribute("TempFolder");
                    newAttr.Value = "true";
                    rootnode.Attributes.Append(newAttr);
                }

                m_MessageToSend = docMessage.OuterXml;

                // The reply buffer is set to 4096 characters before DoAction fills it.
                m_MsgRecved = new StringBuilder();
                m_MsgRecved.Length = 1024 * 4;

                SetMessageText("Sending DoAction - " + m_szAction + " message\r\n");
                SetMessageText(m_MessageToSend);
                ss.ActionTimeout = m_uiTimeout;
                // A return of 0 is treated as success and reported as "Message sent."
                uint rc = ss.DoAction(m_szDestCoreName, m_szAction, m_MessageToSend, m_MsgRecved, m_szDestAppName);
                if (m_fFolderMode)
                {
                    Thread.Sleep(5000);
                }
                SetMessageText("Sent DoAction - " + m_szAction + " message, rc = " + rc.ToString("X"));		    
                SetMessageText(m_MsgRecved.ToString());
                if (rc == 0)
                {
                    SetMessageText("Message sent.");                    
                }

                try
                {
                    // Exceptions while disconnecting or stopping the thread are swallowed so that
                    // Dispose always runs and the application ends.
                    this.Visible = false;
                    SetMessageText("Disconnecting from SmartSystems...");
                    SetMessageText("Disconnecting...");
                    ss.Disconnect();
                    if (m_SendThread != null)
                    {
                        m_SendThread.Abort();
                        m_SendThread.Join();
                    }
                }
                catch (Exception)
                { }

                Dispose();
            }

            /// <summary>
            /// Joins the Name attributes of the element and its ancestors up to the nearest
            /// Subsystem, so Subsystem "Net", Group "Wifi" and Field "SSID" give "\Net\Wifi\SSID".
            /// Every ancestor up to a Subsystem must carry a Name attribute and a Subsystem
            /// ancestor must exist, or the loop dereferences null and throws.
            /// </summary>
            private string determinePath(XmlElement element)
            {
                StringBuilder szPath = new StringBuilder();
                XmlAttribute name = element.Attributes["Name"];
                if (name != null)
                {
                    szPath.Append("\\" + name.Value);
                }
                // A Subsystem element's path is just its own name.
                if (element.Name != "Subsystem")
                {
                    XmlNode parent = element.ParentNode;
                    while (parent != null)
                    {
                        name = parent.Attributes["Name"];
                        szPath.Insert(0, "\\" + name.Value);
                        if (parent.Name == "Subsystem")
                        {
                            parent = null;
                        }
                        else
                        {
                            parent = parent.ParentNode;
                        }
                    }
                }
                return szPath.ToString();
            }

            private void SetMessageText(string message)
            {
            }

            /// <summary>
            /// The main panel fills the form and scrolls; the bottom strip holds OK and Cancel.
            /// AcceptButton lets Enter trigger OK, and Cancel skips validation so an invalid IP
            /// field cannot block leaving.
            /// </summary>
            private void InitializeComponent()
            {
                this.components = new System.ComponentModel.Container();
                this.panelMain = new System.Windows.Forms.Panel();
                this.panelBottom = new System.Windows.Forms.Panel();
                this.b_ok = new System.Windows.Forms.Button();
                this.b_Cancel = new System.Windows.Forms.Button();
                this.toolTipMain = new System.Windows.Forms.ToolTip(this.components);
                this.panelBottom.SuspendLayout();
                this.SuspendLayout();
                // 
                // panelMain
                // 
                this.panelMain.AutoScroll = true;
                this.panelMain.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
                this.panelMain.Dock = System.Windows.Forms.DockStyle.Fill;
                this.panelMain.Location = new System.Drawing.Point(0, 0);
                this.panelMain.Name = "panelMain";
                this.panelMain.Size = new System.Drawing.Size(292, 232);
                this.panelMain.TabIndex = 0;
                // 
                // panelBottom
                // 
                this.panelBottom.Controls.Add(this.b_ok);
                this.panelBottom.Controls.Add(this.b_Cancel);
                this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
                this.panelBottom.Location = new System.Drawing.Point(0, 232);
                this.panelBottom.Name = "panelBottom";
                this.panelBottom.Size = new System.Drawing.Size(292, 34);
                this.panelBottom.TabIndex = 1;
                // 
                // b_ok
                // 
                this.b_ok.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
                this.b_ok.DialogResult = System.Windows.Forms.DialogResult.OK;
                this.b_ok.Location = new System.Drawing.Point(120, 6);
                this.b_ok.Name = "b_ok";
                this.b_ok.Size = new System.Drawing.Size(75, 23);
                this.b_ok.TabIndex = 1;
                this.b_ok.Text = "OK";
                this.b_ok.UseVisualStyleBackColor = true;
                this.b_ok.Click += new System.EventHandler(this.button_ok_Click);
                // 
                // b_Cancel
                // 
                this.b_Cancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
                this.b_Cancel.CausesValidation = false;
                this.b_Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                this.b_Cancel.Location = new System.Drawing.Point(208, 6);
                this.b_Cancel.Name = "b_Cancel";
                this.b_Cancel.Size = new System.Drawing.Size(75, 23);
                this.b_Cancel.TabIndex = 0;
                this.b_Cancel.Text = "Cancel";
                this.b_Cancel.UseVisualStyleBackColor = true;
                this.b_Cancel.Click += new System.EventHandler(this.button_Cancel_Click);
                // 
                // FieldCreator
                // 
                this.AcceptButton = this.b_ok;
                this.CancelButton = this.b_Cancel;
                this.ClientSize = new System.Drawing.Size(292, 266);
                this.Controls.Add(this.panelMain);
                this.Controls.Add(this.panelBottom);
                this.MinimumSize = new System.Drawing.Size(300, 0);
                this.Name = "FieldCreator";
                this.panelBottom.ResumeLayout(false);
                this.ResumeLayout(false);
            }

            private delegate void SetTextCallback(string text);

            private delegate void ShutDownCallback();

            private delegate void TopWindowCallback();
        }
}
