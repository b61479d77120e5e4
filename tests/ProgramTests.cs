using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace TranslateSettings.Tests
{
    // Runs the built TranslateSettings.exe under Mono on a content folder and message file made here;
    // what the SS_ApiEx stand-in prints to standard output is the record of what was sent.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Three fields prompt, so the prompt form shows unless the message lists devices. IP is
        /// marked DeviceUnique and Encrypt, and Host holds a %HOST% placeholder filled from a
        /// /vHOST= argument.
        /// </summary>
        private const string PromptedSettings =
            "<Settings><Subsystem Name='Net'><Group Name='Adapter'>" +
            "<Field Name='IP' Prompt='true' Type='IPAddress' DeviceUnique='true' Encrypt='false'>10.0.0.1</Field>" +
            "<Field Name='DHCP' Prompt='true' Type='Bool'>1</Field>" +
            "<Field Name='Label' Prompt='true'>dev</Field>" +
            "<Field Name='Host'>%HOST%</Field>" +
            "</Group></Subsystem></Settings>";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder name from a
        /// fresh GUID.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "xlt" + Guid.NewGuid().ToString("N"));
        private readonly string m_content;
        private readonly string m_message;

        public ProgramTests()
        {
            m_content = Path.Combine(m_dir, "content");
            m_message = Path.Combine(m_dir, "message.xml");
            Directory.CreateDirectory(m_content);
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        private void Write(string settings, string messageGroups)
        {
            if (settings != null)
                File.WriteAllText(Path.Combine(m_content, "Settings.xml"), settings);
            // The Content group's RootDirectory points the program at the content folder; groups
            // passed by the caller follow it.
            File.WriteAllText(m_message, "<Message><Group Name='Content'><Field Name='RootDirectory'>" + m_content +
                "</Field></Group>" + messageGroups + "</Message>");
        }

        private Process Start(bool unreachable, params string[] args)
        {
            // "/path" is joined to the message path with no space, and quotes keep temp paths with
            // spaces intact; extra arguments are joined with spaces and must carry their own
            // quotes.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TranslateSettings.exe") + "\" \"/path" + m_message + "\" " + string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            // MONO_IOMAP=all lets Mono resolve Windows-style paths such as backslash separators.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (unreachable)
                psi.EnvironmentVariables["SS_API_UNREACHABLE"] = "1";
            return Process.Start(psi);
        }

        // Waits for the program to end, ends it by its process id when it outlives the time, and gives
        // what it printed.
        private static string Finish(Process program, Task<string> output, int milliseconds)
        {
            // With 0 milliseconds the program is killed at once.
            if (!program.WaitForExit(milliseconds))
                program.Kill();
            // The untimed wait makes sure the process is gone, so the output stream is closed and
            // Result does not block forever.
            program.WaitForExit();
            return output.Result;
        }

        private static string Xdotool(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool", args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process tool = Process.Start(psi))
            {
                Task<string> output = tool.StandardOutput.ReadToEndAsync();
                // xdotool is capped at 30 seconds, so a search that never finds its window ends
                // with empty output.
                if (!tool.WaitForExit(30000))
                    tool.Kill();
                return output.Result.Trim();
            }
        }

        // Finds the window by its title and sends it each xdotool command; false when no such window shows.
        private static bool Keys(string title, params string[] commands)
        {
            // "search --sync" waits for a matching window; the first line is its id, or empty when
            // the capped search found none.
            string window = Xdotool("search --sync --name \"" + title + "\"").Split('\n')[0];
            if (window == "")
                return false;
            Thread.Sleep(1500);
            Xdotool("windowfocus --sync " + window);
            foreach (string command in commands)
                Xdotool(command);
            return true;
        }

        // Types into the prompt form; when a box is named, it must show, and the program is ended then.
        private string RunPrompted(string box, params string[] commands)
        {
            // The Core group names core7, so the settings are expected under content/core7.
            Write(PromptedSettings, "<Group Name='Core'><Field Name='IqCoreName'>core7</Field></Group>");
            // Action Apply, client Agent, core CORE1, unique id 00AA55 and HOST=myhost all show up
            // again in the assertions below.
            Process program = Start(false, "/actionApply", "/clientAgent", "/coreCORE1", "/uniqueId00AA55", "/vHOST=myhost");
            Task<string> output = program.StandardOutput.ReadToEndAsync();
            Assert.True(Keys("Modify Settings", commands));
            if (box != null)
                Assert.True(Keys(box), box);
            // A named box means the input was refused, so the program is killed straight away;
            // otherwise it has 20 seconds to finish.
            return Finish(program, output, box == null ? 20000 : 0);
        }

        [Fact]
        public void PromptedSettingsAreWrittenAndSent()
        {
            // ctrl+a selects the focused IP field, the new address replaces it, and Return accepts
            // the form.
            string output = RunPrompted(null, "key ctrl+a", "type 192.168.7.9", "key Return");

            // After a successful send the message file no longer exists.
            Assert.False(File.Exists(m_message));
            XmlDocument settings = new XmlDocument();
            settings.Load(Path.Combine(m_content, "core7", "settings.xml"));
            XmlElement ip = (XmlElement)settings.SelectSingleNode("//Field[@Name='IP']");
            Assert.Equal("192.168.7.9", ip.InnerText);
            // The written copy drops the DeviceUnique and Encrypt attributes.
            Assert.False(ip.HasAttribute("DeviceUnique") || ip.HasAttribute("Encrypt"));
            Assert.Equal("1", settings.SelectSingleNode("//Field[@Name='DHCP']").InnerText);
            Assert.Equal("dev", settings.SelectSingleNode("//Field[@Name='Label']").InnerText);
            Assert.Equal("myhost", settings.SelectSingleNode("//Field[@Name='Host']").InnerText);
            Assert.Equal("00AA55", settings.DocumentElement.GetAttribute("UniqueID"));
            Assert.Contains("DoAction core=CORE1 action=Apply client=Agent", output);
            // The sent message points RootDirectory at the core7 folder, joined with a backslash
            // and marked TempFolder="true".
            Assert.Contains("<Field Name=\"RootDirectory\" TempFolder=\"true\">" + m_content + "\\core7</Field>", output);
        }

        [Fact]
        public void CancelWritesAndSendsNothing()
        {
            // Escape cancels, so no core folder is created and no DoAction line is printed.
            string output = RunPrompted(null, "key Escape");

            Assert.False(Directory.Exists(Path.Combine(m_content, "core7")));
            Assert.DoesNotContain("DoAction", output);
        }

        [Fact]
        public void BadAddressIsRefused()
        {
            // "abc" is not an address, so the "Invalid IP Address" box must show.
            string output = RunPrompted("Invalid IP Address", "key ctrl+a", "type abc", "key Return");

            Assert.DoesNotContain("DoAction", output);
        }

        [Fact]
        public void WithoutPromptsSettingsGoAtOnceToSubDirOnLocalhost()
        {
            // No field prompts and no Core group is given, so the program runs without a form and
            // falls back to the SubDir folder and the LOCALHOST core.
            Write("<Settings><Subsystem Name='Net'><Field Name='Mask'>255.0.0.0</Field><Field Name='Host'>%HOST%</Field></Subsystem></Settings>", "");
            Process program = Start(false, "/actionApply", "/clientAgent", "\"/vHOST=R&D\"");
            string output = Finish(program, program.StandardOutput.ReadToEndAsync(), 20000);

            XmlDocument settings = new XmlDocument();
            settings.Load(Path.Combine(m_content, "SubDir", "settings.xml"));
            Assert.Equal("255.0.0.0", settings.SelectSingleNode("//Field[@Name='Mask']").InnerText);
            Assert.Equal("R&D", settings.SelectSingleNode("//Field[@Name='Host']").InnerText);
            // Without /uniqueId, this fixed UniqueID is expected.
            Assert.Equal("xxxxxxxxxxxx", settings.DocumentElement.GetAttribute("UniqueID"));
            Assert.Contains("DoAction core=LOCALHOST action=Apply client=Agent", output);
        }

        [Fact]
        public void FolderOfDevicesIsSentAtOnceWithoutDeviceUniqueFields()
        {
            // Listing a device skips the form despite the prompting fields and drops the
            // DeviceUnique IP field, while DHCP stays.
            Write(PromptedSettings, "<Group Name='DeviceList'><Field Name='Device'>d1</Field></Group>");
            Process program = Start(false, "/actionApply", "/clientAgent");
            string output = Finish(program, program.StandardOutput.ReadToEndAsync(), 20000);

            XmlDocument settings = new XmlDocument();
            settings.Load(Path.Combine(m_content, "SubDir", "settings.xml"));
            Assert.Null(settings.SelectSingleNode("//Field[@Name='IP']"));
            Assert.Equal("1", settings.SelectSingleNode("//Field[@Name='DHCP']").InnerText);
            Assert.Contains("DoAction core=LOCALHOST action=Apply client=Agent", output);
        }

        [Fact]
        public void ErrorsShowTheirBoxAndSendNothing()
        {
            // With no client switch the Usage box shows; ^ and $ anchor the title pattern so that
            // only that exact title matches.
            Assert.DoesNotContain("DoAction", ShowsBox("^Usage$", null, false, "/actionApply"));
            // Passing null writes no Settings.xml; the box shows and no exception text reaches the
            // output.
            string missing = ShowsBox("Missing or Invalid File", null, false, "/actionApply", "/clientAgent");
            Assert.DoesNotContain("DoAction", missing);
            Assert.DoesNotContain("Exception", missing);
            Assert.DoesNotContain("DoAction", ShowsBox("ActiveSync Monitor", PromptedSettings, true, "/actionApply", "/clientAgent"));
        }

        // Answers the box with Return and gives what the program printed until it ends, five seconds at most.
        private string ShowsBox(string title, string settings, bool unreachable, params string[] args)
        {
            Write(settings, "");
            Process program = Start(unreachable, args);
            Task<string> output = program.StandardOutput.ReadToEndAsync();
            Assert.True(Keys(title, "key Return"), title);
            return Finish(program, output, 5000);
        }
    }
}
