/*
 * Checks the two Windows Forms classes in-process, with tests run one at a time across the
 * assembly. The prompt form gets one field of each kind, and the test checks which control each
 * field gets, how each value reads back, and where the controls sit once the form is completed.
 * The log form is then built to check its icon size and its letter and digit tests.
 */
using System.Linq;
using System.Windows.Forms;
using Intermec.Application.SmartSystems.TranslateSettings;
using IPAddressControlLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TranslateSettings.Tests
{
    public class FormTests
    {
        [Fact]
        public void PromptFormPicksControlsReadsValuesAndLaysThemOut()
        {
            using (FieldCreator fc = new FieldCreator())
            {
                // The type strings differ in case and ending, and the assertion below expects all
                // three of these to give an address box.
                fc.AddField("a", @"\S\G\a", "10.0.0.1", "IPAddressV4");
                fc.AddField("b", @"\S\G\b", "255.0.0.0", "ipsubnet");
                fc.AddField("c", @"\S\G\c", "10.0.0.254", "IPRouterX");
                fc.AddField("d", @"\S\G\d", "1", "Bool");
                fc.AddField("e", @"\S\G\e", "True", "bool");
                fc.AddField("f", @"\S\G\f", "a<b", "String");
                // The overload taking a string array is the one expected to give a combo box.
                fc.AddField("g", @"\S\G\g", new[] { "one", "two" });
                // Labels are dropped, so the remaining value controls keep the order the fields
                // were added, which puts the two check boxes at indexes 3 and 4.
                Control[] values = fc.Controls["panelMain"].Controls.Cast<Control>().Where(c => !(c is Label)).ToArray();

                Assert.Equal(new[] { typeof(IPAddressControl), typeof(IPAddressControl), typeof(IPAddressControl),
                    typeof(CheckBox), typeof(CheckBox), typeof(TextBox), typeof(ComboBox) }, values.Select(c => c.GetType()));
                // The combo box is expected to start on its first entry.
                Assert.Equal("one", fc.GetFieldStringValue(@"\S\G\g"));
                // A check box reads back in the form of its start value: "1" becomes "0" when
                // cleared, while "True" becomes "False".
                Assert.Equal("1", fc.GetFieldStringValue(@"\S\G\d"));
                ((CheckBox)values[3]).Checked = false;
                Assert.Equal("0", fc.GetFieldStringValue(@"\S\G\d"));
                Assert.Equal("True", fc.GetFieldStringValue(@"\S\G\e"));
                ((CheckBox)values[4]).Checked = false;
                Assert.Equal("False", fc.GetFieldStringValue(@"\S\G\e"));
                // The value is read back XML-escaped, so "a<b" gives "a&lt;b".
                Assert.Equal("a&lt;b", fc.GetFieldStringValue(@"\S\G\f"));

                // Every value control is expected to sit at a left edge of 10 only after Complete
                // runs.
                fc.Complete();
                Assert.All(values, c => Assert.Equal(10, c.Left));
            }
        }

        [Fact]
        public void LogFormIsCreatedAndTellsLettersFromDigitsAndOthers()
        {
            using (var form = new Intermec.Application.SmartSystems.TranslateSettings.TranslateSettings())
            {
                // IsAlpha accepts letters only, while IsAlphaNumeric also accepts digits; both
                // refuse "-".
                Assert.Equal(16, form.Icon.Width);
                Assert.True(form.IsAlpha("abcXYZ"));
                Assert.False(form.IsAlpha("abc1"));
                Assert.True(form.IsAlphaNumeric("abc1"));
                Assert.False(form.IsAlphaNumeric("a-b"));
            }
        }
    }
}
