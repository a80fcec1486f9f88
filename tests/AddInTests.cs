/*
 * Drives the add-in through its ribbon and forms as a user would. Each test gets a fresh two-sheet
 * workbook in its own temporary folder, a melnovex object built on an Application whose
 * ActiveWorkbook is that book, and a loaded ribbon. Helpers find ribbon components by name, click
 * buttons, pick drop-down items and fill the login and project forms. They then wait through
 * WaitFor and Settle from BelveRixTests, which pump window messages. Tests assert on the recorded
 * message box texts rather than blocking on a modal box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
using Microsoft.Office.Tools.Ribbon;
using obdaVia;
using Xunit;
using static Tests.BelveRixTests;

namespace Tests
{
    /// <summary>
    /// The add-in and its ribbon joined as the Excel host joins them, driven as a user drives them,
    /// against the service stand-in. Message boxes are read and closed as they open.
    /// </summary>
    public class AddInTests : IDisposable
    {
        private readonly Workbook book;
        private readonly melnovex addin;
        /// <summary>
        /// Text of each message box the closer has seen, in order; tests check it for expected
        /// boxes or for none at all.
        /// </summary>
        private readonly List<string> messages = new List<string>();
        /// <summary>
        /// A Windows Forms timer ticks only while messages are pumped, either inside WaitFor's
        /// DoEvents or inside a modal box's own loop. That is how a box opened by a click gets
        /// closed and the click returns.
        /// </summary>
        private readonly Timer closer = new Timer { Interval = 100 };

        public AddInTests()
        {
            // A new GUID folder per test keeps each workbook separate, so one test's deleted
            // sheets or changed cells never reach another.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "book.xlsx");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (XLWorkbook sample = new XLWorkbook())
            {
                IXLWorksheet tasks = sample.AddWorksheet("Tasks");
                // Tasks holds a header and two rows (Design 2.5, Build 5), and Resources holds a
                // header and Crew 4; tests later expect these numbers back as the text "2.5", "5"
                // and "4".
                tasks.Cell(1, 1).InsertData(new[] { new object[] { "name", "days" }, new object[] { "Design", 2.5 }, new object[] { "Build", 5 } });
                IXLWorksheet resources = sample.AddWorksheet("Resources");
                resources.Cell(1, 1).InsertData(new[] { new object[] { "resource", "capacity" }, new object[] { "Crew", 4 } });
                sample.SaveAs(path);
            }
            book = new Workbook(path);
            addin = new melnovex(new ApplicationFactory(), new Microsoft.Office.Interop.Excel.Application { ActiveWorkbook = book });
            // Loads the ribbon before any test looks up its components by name.
            addin.Ribbon.PerformLoad();
            closer.Tick += (s, e) =>
            {
                // Boxes are found by their form type being nested in MessageBox. The list is
                // copied first so that closing forms cannot change OpenForms while it is walked.
                foreach (Form box in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.GetType().DeclaringType == typeof(MessageBox)).ToList())
                {
                    lock (messages) messages.Add(box.Text);
                    box.BeginInvoke(new Action(box.Close));
                }
            };
            closer.Start();
        }

        public void Dispose()
        {
            closer.Stop();
            // Closes every form left open, so that Open<T> in the next test, which takes the last
            // form of a type, cannot land on a stale one.
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList()) form.Close();
        }

        T Ribbon<T>(string name) where T : RibbonComponent
        {
            // Single throws when no component, or more than one, has the name, so a renamed
            // control fails the test at once.
            return addin.Ribbon.Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Items).OfType<T>().Single(c => c.Name == name);
        }

        /// <summary>
        /// PerformClick does nothing on a disabled button, so clicking Run before it is enabled has
        /// no effect here.
        /// </summary>
        void Click(string button)
        {
            ((Button)Ribbon<RibbonButton>(button).Control).PerformClick();
        }

        void Choose(string dropdown, string label)
        {
            // Single throws for an unknown or repeated label. Setting SelectedIndex raises the
            // combo box's selection change, and Settle then waits out any channel subscription it
            // starts.
            RibbonDropDown choice = Ribbon<RibbonDropDown>(dropdown);
            ((ComboBox)choice.Control).SelectedIndex = choice.Items.IndexOf(choice.Items.Single(i => i.Label == label));
            Settle();
        }

        static T Open<T>() where T : Form
        {
            // Gives the most recently opened form of the type, and throws when none is open.
            return System.Windows.Forms.Application.OpenForms.OfType<T>().Last();
        }

        void LogIn(string token)
        {
            Click("login_button");
            TokenInput input = Open<TokenInput>();
            input.Controls["token_box"].Text = token;
            ((Button)input.Controls["login_button"]).PerformClick();
        }

        void ChooseProject(string application)
        {
            SelectProjectForm form = Open<SelectProjectForm>();
            ComboBox applications = (ComboBox)form.Controls["application_box"];
            // FindIndex gives -1 for a name that is not listed, which leaves no application chosen
            // rather than throwing.
            applications.SelectedIndex = applications.Items.Cast<belveRix.Application>().ToList().FindIndex(a => a.display_name == application);
            ((Button)form.Controls["select_button"]).PerformClick();
            Settle();
        }

        /// <summary>
        /// Results are written as text, sheet by sheet, so a number cell of the last sheet turning
        /// into text shows them all.
        /// </summary>
        void RunAndWaitForResults()
        {
            Click("run_button");
            WaitFor(() => book.Worksheets["Resources"].Cells[2, 2].Value2 is string);
        }

        string ConsoleText()
        {
            return Open<ConsoleOutput>().Controls["output_box"].Text;
        }

        [Fact]
        public void LoginThenProjectChoiceSetsOptions()
        {
            // A wrong token brings up an "Invalid login." box and leaves Run disabled.
            LogIn("wrong token");
            WaitFor(() => messages.Contains("Invalid login."));
            Assert.False(Ribbon<RibbonButton>("run_button").Enabled);

            LogIn(Token);
            Assert.Equal(new[] { "Json upload", "Excel upload" }, Ribbon<RibbonDropDown>("output_dropdown").Items.Select(i => i.Label));
            ChooseProject("Resource Constrained Scheduling");
            // The scheduling application fixes the output to Excel upload and locks it; choosing
            // Echo afterwards restores Json upload, with collate on and the job name off.
            Assert.Equal("Scheduling project", Ribbon<RibbonButton>("change_project_button").Label);
            Assert.Equal("Schedule", Ribbon<RibbonDropDown>("job_dropdown").SelectedItem.Label);
            Assert.Equal("Excel upload", Ribbon<RibbonDropDown>("output_dropdown").SelectedItem.Label);
            Assert.False(Ribbon<RibbonDropDown>("output_dropdown").Enabled);
            Assert.True(Ribbon<RibbonCheckBox>("add_jobname_checkbox").Checked);
            Assert.False(Ribbon<RibbonCheckBox>("collate_checkbox").Checked);
            Assert.True(Ribbon<RibbonButton>("show_results_button").Enabled);

            Click("change_project_button");
            ChooseProject("Echo");
            Assert.Equal(new[] { "First job", "Second job", "Third job" }, Ribbon<RibbonDropDown>("job_dropdown").Items.Select(i => i.Label).Take(3));
            Assert.Equal("Json upload", Ribbon<RibbonDropDown>("output_dropdown").SelectedItem.Label);
            Assert.True(Ribbon<RibbonDropDown>("output_dropdown").Enabled);
            Assert.True(Ribbon<RibbonCheckBox>("collate_checkbox").Checked);
            Assert.False(Ribbon<RibbonCheckBox>("add_jobname_checkbox").Checked);
            // Only the wrong login should have raised a box.
            Assert.Empty(messages.Where(m => m != "Invalid login."));
        }

        [Fact]
        public void ProjectWithoutJobsDisablesRun()
        {
            // The empty project is made through a separate client before the add-in logs in, so it
            // is in the list the form shows.
            belveRix.belveRix service = new belveRix.belveRix();
            service.Login(Token);
            belveRix.Project empty = service.CreateProject("No jobs", "", new belveRix.ApplicationIdentifier("echo"));
            LogIn(Token);
            ComboBox projects = (ComboBox)Open<SelectProjectForm>().Controls["project_box"];
            projects.SelectedIndex = projects.Items.Cast<belveRix.Project>().ToList().FindIndex(p => p.name == "No jobs");
            ChooseProject("Echo");
            // It is deleted on the service right after the choice; the asserts read what the
            // ribbon loaded when it was chosen.
            service.DeleteProject(empty);

            Assert.Equal("No jobs", Ribbon<RibbonButton>("change_project_button").Label);
            Assert.Empty(Ribbon<RibbonDropDown>("job_dropdown").Items);
            Assert.False(Ribbon<RibbonButton>("run_button").Enabled);
            Assert.False(Ribbon<RibbonButton>("show_results_button").Enabled);
        }

        [Fact]
        public void JsonUploadPerSheetWithJobName()
        {
            LogIn(Token);
            ChooseProject("Echo");
            Choose("job_dropdown", "Second job");
            Choose("output_dropdown", "Excel upload");
            // Collate is offered only with Json upload.
            Assert.False(Ribbon<RibbonCheckBox>("collate_checkbox").Enabled);
            Choose("output_dropdown", "Json upload");
            Assert.True(Ribbon<RibbonCheckBox>("collate_checkbox").Enabled);
            ((CheckBox)Ribbon<RibbonCheckBox>("collate_checkbox").Control).Checked = false;
            ((CheckBox)Ribbon<RibbonCheckBox>("add_jobname_checkbox").Control).Checked = true;

            RunAndWaitForResults();
            // With collate off and the job name on, each sheet goes up as its own file, named
            // job.sheet.json.
            WaitFor(() => ConsoleText().Contains("Second job.Resources.json"));
            Assert.Contains("Second job.Tasks.json", ConsoleText());
            Assert.Equal("Build", book.Worksheets["Tasks"].Cells[3, 1].Value2);
            Assert.Equal("5", book.Worksheets["Tasks"].Cells[3, 2].Value2);
            Assert.Equal("4", book.Worksheets["Resources"].Cells[2, 2].Value2);
            Assert.Empty(messages);
        }

        [Fact]
        public void JsonUploadCollated()
        {
            LogIn(Token);
            ChooseProject("Echo");
            Choose("job_dropdown", "Third job");

            RunAndWaitForResults();
            // Echo's defaults, collate on and job name off, upload a single file named after the
            // workbook.
            Assert.Equal("book.json", ConsoleText().Split('\n')[0].Trim());
            Assert.Equal("Crew", book.Worksheets["Resources"].Cells[2, 1].Value2);
            Assert.Equal("2.5", book.Worksheets["Tasks"].Cells[2, 2].Value2);
            Assert.Empty(messages);
        }

        [Fact]
        public void ExcelUploadThenShowResults()
        {
            LogIn(Token);
            ChooseProject("Resource Constrained Scheduling");

            RunAndWaitForResults();
            // Resources has two rows: its header and Crew.
            WaitFor(() => ConsoleText().Contains("Resources: 2 rows"));
            Assert.StartsWith("book.xlsx", ConsoleText());
            Assert.Equal("Design", book.Worksheets["Tasks"].Cells[2, 1].Value2);
            Assert.Equal("4", book.Worksheets["Resources"].Cells[2, 2].Value2);

            book.Worksheets["Resources"].Cells[2, 1].Value2 = "changed";
            // The assert follows with no wait, so Show results has already written Crew back over
            // the changed cell.
            Click("show_results_button");
            Assert.Equal("Crew", book.Worksheets["Resources"].Cells[2, 1].Value2);
            Assert.Empty(messages);
        }

        [Fact]
        public void FailedRunShowsTheServiceError()
        {
            // Both data sheets are replaced by one sheet of plain text, and Third job uploads it
            // with Echo's defaults.
            book.Worksheets["Resources"].Delete();
            book.Worksheets["Tasks"].Delete();
            book.Worksheets.Add().Cells[1, 1].Value2 = "not json";
            LogIn(Token);
            ChooseProject("Echo");
            Choose("job_dropdown", "Third job");

            Click("run_button");
            WaitFor(() => messages.Contains("Message from melnovex service."));
            Assert.Contains("error", ConsoleText());
        }

        [Fact]
        public void RunBeforeLoginAsksForToken()
        {
            // The Run button is disabled until login, so its Click is raised directly.
            Control run = Ribbon<RibbonButton>("run_button").Control;
            // Invoking the protected Control.OnClick raises Click whatever Enabled says, so the
            // handler runs without a token.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(run, new object[] { EventArgs.Empty });
            WaitFor(() => messages.Contains("No Access Token"));
        }
    }
}
