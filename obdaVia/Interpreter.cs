/*
 * Connects an Excel ribbon to a remote job service: the user logs in with an access token, picks
 * an application's project and one of its jobs, sends the active workbook as that job's input, and
 * reads the job's results back into worksheets. Login runs through TokenInput and then
 * SelectProjectForm. The project callback fills the job dropdown and makes a job active on the
 * belveRix client, passing updateConsole and isCompleted as callbacks. Run saves the workbook,
 * uploads it as an xlsx copy or as JSON built from the sheets, queues the job and opens a console
 * window. The oXL and oWB fields are shared by setup_excel, addExcelSheet and the upload methods.
 */
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Office.Interop.Excel;
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using belveRix;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Data;

namespace obdaVia
{
    public class Interpreter : RibbonBase
    {
        /// <summary>
        /// Set from the token window before the login is checked, so it holds the last attempted
        /// token even when that login failed. run_button_Click treats an empty value as not logged
        /// in.
        /// </summary>
        private string access_token = "";
        private TokenInput token = null;
        /// <summary>
        /// Created on the first Login click and reused by every later login.
        /// </summary>
        private belveRix.belveRix melnovex = null;
        private ConsoleOutput output = null;
        /// <summary>
        /// Maps a job dropdown index to its job. SelectProjectCallback rebuilds it in the same
        /// order as the dropdown items, so item i always belongs to job i.
        /// </summary>
        private Dictionary<int, belveRix.Job> job_index_map = new Dictionary<int, belveRix.Job>();
        /// <summary>
        /// Filled at each successful login and handed to every SelectProjectForm. Entries are
        /// overwritten per application and never removed.
        /// </summary>
        private Dictionary<belveRix.Application, IList<belveRix.Project>> application_projects = new Dictionary<belveRix.Application, IList<belveRix.Project>>();

        /// <summary>
        /// Set by setup_excel, or lazily by addExcelSheet when results are written before any run.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application oXL;
        private Microsoft.Office.Interop.Excel.Workbook oWB;

        internal RibbonTab tab1;
        internal RibbonGroup group1;
        internal RibbonButton login_button;
        internal RibbonButton run_button;
        internal RibbonButton show_results_button;
        internal RibbonButton change_project_button;
        internal RibbonCheckBox collate_checkbox;
        internal RibbonDropDown job_dropdown;
        internal RibbonDropDown output_dropdown;
        internal RibbonCheckBox add_jobname_checkbox;

        private System.ComponentModel.IContainer components = null;

        public Interpreter()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only Login and the two check boxes start enabled here. Interpreter_Load then disables
        /// the check boxes, and loggedIn enables the rest.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Interpreter));
            this.tab1 = this.Factory.CreateRibbonTab();
            this.group1 = this.Factory.CreateRibbonGroup();
            this.login_button = this.Factory.CreateRibbonButton();
            this.change_project_button = this.Factory.CreateRibbonButton();
            this.job_dropdown = this.Factory.CreateRibbonDropDown();
            this.run_button = this.Factory.CreateRibbonButton();
            this.show_results_button = this.Factory.CreateRibbonButton();
            this.output_dropdown = this.Factory.CreateRibbonDropDown();
            this.collate_checkbox = this.Factory.CreateRibbonCheckBox();
            this.add_jobname_checkbox = this.Factory.CreateRibbonCheckBox();
            this.tab1.SuspendLayout();
            this.group1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tab1
            // 
            this.tab1.ControlId.ControlIdType = RibbonControlIdType.Office;
            this.tab1.Groups.Add(this.group1);
            this.tab1.Label = "TabAddIns";
            this.tab1.Name = "tab1";
            // 
            // group1
            // 
            this.group1.Items.Add(this.login_button);
            this.group1.Items.Add(this.change_project_button);
            this.group1.Items.Add(this.job_dropdown);
            this.group1.Items.Add(this.run_button);
            this.group1.Items.Add(this.show_results_button);
            this.group1.Items.Add(this.output_dropdown);
            this.group1.Items.Add(this.collate_checkbox);
            this.group1.Items.Add(this.add_jobname_checkbox);
            this.group1.Label = "melnovex";
            this.group1.Name = "group1";
            // 
            // login_button
            // 
            this.login_button.Label = "Login";
            this.login_button.Name = "login_button";
            this.login_button.Click += new RibbonControlEventHandler(this.login_button_Click);
            // 
            // change_project_button
            // 
            this.change_project_button.Enabled = false;
            this.change_project_button.Label = "Change Project";
            this.change_project_button.Name = "change_project_button";
            this.change_project_button.Click += new RibbonControlEventHandler(this.change_project_button_Click);
            // 
            // job_dropdown
            // 
            this.job_dropdown.Enabled = false;
            this.job_dropdown.Label = " ";
            this.job_dropdown.Name = "job_dropdown";
            this.job_dropdown.ShowItemLabel = false;
            this.job_dropdown.SelectionChanged += new RibbonControlEventHandler(this.job_dropdown_SelectionChanged);
            // 
            // run_button
            // 
            this.run_button.Enabled = false;
            this.run_button.Image = ((System.Drawing.Image)(resources.GetObject("run_button.Image")));
            this.run_button.Label = "Run";
            this.run_button.Name = "run_button";
            this.run_button.ShowImage = true;
            this.run_button.Click += new RibbonControlEventHandler(this.run_button_Click);
            // 
            // show_results_button
            // 
            this.show_results_button.Enabled = false;
            this.show_results_button.Label = "Show Results";
            this.show_results_button.Name = "show_results_button";
            this.show_results_button.Click += new RibbonControlEventHandler(this.show_results_button_Click);
            // 
            // output_dropdown
            // 
            this.output_dropdown.Enabled = false;
            this.output_dropdown.Label = "dropDown2";
            this.output_dropdown.Name = "output_dropdown";
            this.output_dropdown.ShowLabel = false;
            this.output_dropdown.SelectionChanged += new RibbonControlEventHandler(this.output_dropdown_SelectionChanged);
            // 
            // collate_checkbox
            // 
            this.collate_checkbox.Checked = true;
            this.collate_checkbox.Label = "Collate sheets";
            this.collate_checkbox.Name = "collate_checkbox";
            // 
            // add_jobname_checkbox
            // 
            this.add_jobname_checkbox.Label = "Add job to filename";
            this.add_jobname_checkbox.Name = "add_jobname_checkbox";
            // 
            // Interpreter
            // 
            this.Name = "Interpreter";
            this.RibbonType = "Microsoft.Excel.Workbook";
            this.Tabs.Add(this.tab1);
            this.Load += new RibbonUIEventHandler(this.Interpreter_Load);
            this.tab1.ResumeLayout(false);
            this.tab1.PerformLayout();
            this.group1.ResumeLayout(false);
            this.group1.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Each click opens a new TokenInput window whose button raises LoginCallback.
        /// </summary>
        private void login_button_Click(object sender, RibbonControlEventArgs e)
        {
            if (melnovex == null)
                melnovex = new belveRix.belveRix();

            token = new TokenInput();
            token.ButtonClicked += new System.EventHandler(LoginCallback);
            token.Show();
        }

        /// <summary>
        /// Leaves the two check boxes alone, because SetAvailableOptions sets them. Passing true
        /// reads the selected project from projectform, so that call has to happen while the picker
        /// is still open.
        /// </summary>
        private void loggedIn(bool logged)
        {
            run_button.Enabled = logged;
            show_results_button.Enabled = logged;
            output_dropdown.Enabled = logged;
            job_dropdown.Enabled = logged;
            change_project_button.Enabled = logged;

            if (logged)
                change_project_button.Label = projectform.GetSelectedProject().name;
            else
                change_project_button.Label = "<no project>";
        }

        /// <summary>
        /// On a failed login the token window stays open, so the user can correct the token and
        /// press its button again.
        /// </summary>
        private void LoginCallback(object sender, System.EventArgs args)
        {
            access_token = token.GetToken();
            if (melnovex.Login(access_token) == false)
            {
                MessageBox.Show("Make sure you have a working internet connection and personal access token.",
                    "Invalid login.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                loggedIn(false);
            }
            else
            {
                token.Close();
                // The order of these two adds fixes the dropdown indices: 0 is Json upload and 1
                // is Excel upload. SetAvailableOptions selects by those indices. A later login
                // clears the items first.
                output_dropdown.Items.Clear();
                output_dropdown.Items.Add(json_output);
                output_dropdown.Items.Add(excel_output);
                collate_checkbox.Checked = true;
                // Fetches the projects of every application before the picker opens, so the picker
                // can list them without further calls.
                IList<belveRix.Application> applications = melnovex.GetApplications();
                foreach (var a in applications)
                    application_projects[a] = melnovex.GetProjects(a);

                projectform = new SelectProjectForm(melnovex.GetApplications(), application_projects);
                projectform.ButtonClicked += new System.EventHandler(SelectProjectCallback);
                projectform.Show();
            }
            return;
        }

        /// <summary>
        /// Receives console text from the client. Invoke runs the append on the thread that owns
        /// the console window. Text is dropped when there is no window, when it is disposed, or
        /// when its handle is not created yet.
        /// </summary>
        private void updateConsole(string stdout)
        {
            if (output != null)
            {
                if (output.IsDisposed)
                    return;

                if (output.IsHandleCreated)
                {
                    output.Invoke(
                        (System.Action)(() => { output.addText(stdout); }));
                    
                }
            }
        }

        /// <summary>
        /// Called by the client and by show_console, and does nothing until the job has finished.
        /// With an "excel" key, each child names a sheet whose value is an array of rows of cells,
        /// and an "error" child shows its first cell and stops. Without one, each top-level
        /// property becomes a sheet built from an array of objects.
        /// </summary>
        private void isCompleted(bool finished)
        {
            if (finished == false)
                return;

            JObject json = JObject.Parse(melnovex.GetActiveJobResults());
            if (json["excel"] != null)
            {
                foreach (JToken t in json["excel"])
                {
                    Worksheet ws;
                    if (t.ToObject<JProperty>().Name == "error")
                    {
                        var error = json["excel"][t.ToObject<JProperty>().Name][0][0].ToString();
                        MessageBox.Show(error, "Message from melnovex service.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    ws = null;
                    // Alerts are turned off so that Excel deletes the sheets without asking the
                    // user to confirm.
                    oXL.DisplayAlerts = false;
                    foreach (Worksheet check in oWB.Worksheets)
                        if (check.Name.Equals((t.ToObject<JProperty>().Name)))
                            check.Delete();
                    oXL.DisplayAlerts = true;

                    try
                    {
                        addExcelSheet(t.ToObject<JProperty>().Name, ref ws);

                        List<object[]> input_data = new List<object[]>();
                        JArray objects = (json["excel"][t.ToObject<JProperty>().Name] as JArray);

                        // For example, "Out": [[1,2],[3]] yields one row of 2 cells and one of 1.
                        // WriteArrayList pads the short row with "".
                        for (int r = 0; r < objects.Count; ++r)
                        {
                            JArray row = (json["excel"][t.ToObject<JProperty>().Name][r] as JArray);
                            object[] data_row = new object[row.Count];

                            for (int c = 0; c < row.Count; ++c)
                            {
                                data_row[c] = json["excel"][t.ToObject<JProperty>().Name][r][c];
                            }
                            input_data.Add(data_row);
                        }
                        WriteArrayList(ref input_data, 1, 1, ref ws);
                    }
                    catch
                    {
                        MessageBox.Show("Make sure the output corresponds to the melnovex Excel json output format.", "Not a valid json file.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            else
            {
                try
                {
                    // For example, {"Out":[{"a":1,"b":2}]} becomes sheet Out with the header row
                    // a,b and the data row 1,2.
                    foreach (KeyValuePair<string, JToken> sheet_property in json)
                    {
                        Worksheet ws = null;
                        addExcelSheet(sheet_property.Key, ref ws);

                        // The try encloses the whole loop, so a property that is not an array of
                        // objects stops all remaining sheets. In the "excel" branch a bad sheet
                        // only skips itself.
                        System.Data.DataTable table = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataTable>(sheet_property.Value.ToString());

                        List<object[]> input_data = new List<object[]>();
                        List<object> column_headers = new List<object>();
                        foreach (DataColumn column in table.Columns)
                            column_headers.Add(column.ColumnName);
                            
                        input_data.Add(column_headers.ToArray());

                        foreach (DataRow row in table.Rows)
                        {
                            object[] newrow = new object[table.Columns.Count];
                            for (int c = 0; c < table.Columns.Count; ++c)
                            {
                                newrow[c] = row[c];
                            }
                            input_data.Add(newrow);
                        }
                        WriteArrayList(ref input_data, 1, 1, ref ws);
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Make sure the output corresponds to the melnovex Excel json output format.", "Not a valid json file.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Runs when the user confirms a project: it enables the controls, rebuilds the job list
        /// and makes the first job active.
        /// </summary>
        private void SelectProjectCallback(object sender, System.EventArgs args)
        {
            loggedIn(true);

            job_dropdown.Items.Clear();
            job_index_map.Clear();
            IList<belveRix.Job> jobs = melnovex.GetJobs(projectform.GetSelectedProject());
            int i = 0;
            foreach (var job in jobs)
            {
                RibbonDropDownItem item = this.Factory.CreateRibbonDropDownItem();
                item.Label = job.name;
                job_dropdown.Items.Add(item);
                job_index_map[i++] = job;
            }
            // A project with no jobs leaves the job list empty, and Run and Show Results are
            // disabled, as no job of it can be made active.
            if (jobs.Count > 0)
            {
                job_dropdown.SelectedItemIndex = 0;
                belveRix.Job job_to_set = job_index_map[job_dropdown.SelectedItemIndex];
                melnovex.SetActiveJob(job_to_set, updateConsole, isCompleted);
            }
            else
            {
                run_button.Enabled = false;
                show_results_button.Enabled = false;
            }

            // Must run before projectform is cleared, because it reads the selected application
            // from it.
            SetAvailableOptions();

            projectform.Close();
            projectform = null;
            return;
        }

        /// <summary>
        /// For the named application it forces Excel upload and the job name in file names, turns
        /// collating off, and locks all three. Any other application gets collated JSON upload with
        /// the controls unlocked. Index 1 is Excel upload and 0 is Json upload.
        /// </summary>
        private void SetAvailableOptions()
        {
            belveRix.Application selected_application = projectform.GetSelectedApplication();
            if (selected_application.display_name == "Resource Constrained Scheduling")
            {
                output_dropdown.SelectedItemIndex = 1;
                output_dropdown.Enabled = false;
                add_jobname_checkbox.Checked = true;
                add_jobname_checkbox.Enabled = false;
                collate_checkbox.Checked = false;
                collate_checkbox.Enabled = false;
            }
            else
            {
                output_dropdown.SelectedItemIndex = 0;
                output_dropdown.Enabled = true;
                add_jobname_checkbox.Checked = false;
                add_jobname_checkbox.Enabled = true;
                collate_checkbox.Checked = true;
                collate_checkbox.Enabled = true;
            }
        }

        /// <summary>
        /// Throws when Excel has no active workbook yet. run_button_Click reports that as Excel
        /// still starting up.
        /// </summary>
        private void setup_excel()
        {
            oXL = Globals.melnovex.Application;
            oXL.Visible = true;
            oWB = oXL.ActiveWorkbook;

            if (oWB.Saved == false)
                oWB.Save();

            oWB.Saved = true;
            return;
        }

        private void upload_excel()
        {
            // The copy goes to a relative file name and is then uploaded under the workbook's own
            // name. It uses the same number 2u that upload_json uses for a collated file.
            oWB.SaveCopyAs("UploadCopy.xlsx");
            melnovex.UploadActiveJobInputFile(oWB.Name, "UploadCopy.xlsx", 2u);
        }

        /// <summary>
        /// Builds the text "name":value for one entry of a JSON object. The first row of the used
        /// range supplies the keys, and each later row becomes an object. For example, header
        /// id,name with the row 3,x gives "Sheet1":[{"id":3,"name":"x"}].
        /// </summary>
        private string get_json_str(Worksheet ws)
        {
            System.Data.DataTable table = new System.Data.DataTable();
            JArray jArray = new JArray();

            Range range = ws.UsedRange;
            int rows = range.Rows.Count;
            int cols = range.Columns.Count;

            // A one-cell sheet is inserted unquoted, so that cell must itself hold valid JSON
            // text.
            if (rows == 1 && cols == 1)
            {
                Range cell = (range.Cells[1, 1] as Microsoft.Office.Interop.Excel.Range);
                return "\"" + ws.Name + "\":" + cell.Value2.ToString();
            }

            List<string> columns = new List<string>();
            for (int i = 1; i <= cols; ++i)
            {
                Range cell1 = (range.Cells[1, i] as Microsoft.Office.Interop.Excel.Range);
                // An empty header cell has a null Value2 and throws here. upload_json then skips
                // the whole sheet with a message.
                columns.Add(cell1.Value2.ToString());
                table.Columns.Add(columns[i - 1]);
            }

            for (int i = 2; i <= rows; ++i)
            {
                DataRow currentRow = table.NewRow();
                JObject jCurRow = new JObject();
                for (int j = 1; j <= cols; ++j)
                {
                    Range cell = (range.Cells[i, j] as Range);
                    try
                    {
                        // A cell holding JSON text such as [1,2] becomes a JSON array. Numbers and
                        // plain text throw here and fall through to the catch below.
                        jCurRow.Add(columns[j-1], JsonConvert.DeserializeObject(cell.Value2));
                    }
                    catch
                    {
                        try
                        {
                            if (Math.Abs(Convert.ToDouble(cell.Value2) - Convert.ToInt64(cell.Value2)) <= double.Epsilon)
                            {
                                jCurRow.Add(columns[j - 1], Convert.ToInt64(cell.Value2));
                            }
                            else
                            {
                                jCurRow.Add(columns[j-1], cell.Value2);
                            }
                        }
                        catch
                        {
                            jCurRow.Add(columns[j -1], cell.Value2);
                        }
                    }
                }
                jArray.Add(jCurRow);
                table.Rows.Add(currentRow);
            }
            return "\"" + ws.Name + "\":" + jArray.ToString();
        }

        /// <summary>
        /// With collating on, one file is named after the workbook, so workbook Data.xlsx with job
        /// J and the job-name option gives J.Data.json containing {"Sheet1":...,"Sheet2":...}. With
        /// collating off, each sheet is sent as its own object, such as J.Sheet1.json.
        /// </summary>
        private void upload_json()
        {
            string filename_base = string.Empty;
            if (add_jobname_checkbox.Checked)
            {
                belveRix.Job j = job_index_map[job_dropdown.SelectedItemIndex];
                filename_base = j.name + ".";
            }

            string json = "";
            // Starts at 2 and goes up by one for each sheet uploaded separately. A sheet that
            // fails conversion does not use a number.
            uint ulid = 2u;

            foreach (Worksheet ws in oWB.Sheets)
            {
                string ws_json_str = "";
                try {
                    ws_json_str = get_json_str(ws);
                }
                catch
                {
                    MessageBox.Show("Unable to convert sheet " + ws.Name + " to json");
                    continue;
                }
                
                if (collate_checkbox.Checked)
                    json += ws_json_str +",";
                else
                {
                    ws_json_str = "{" + ws_json_str + "}";
                    
                    byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(ws_json_str);                    
                    melnovex.UploadActiveJobInputFile(filename_base + ws.Name + ".json", byteArray, ulid++);
                }
            }
            
            if (collate_checkbox.Checked)
            {
                // This drops the trailing comma left by the loop. If no sheet converted, json is
                // empty, Remove throws, and run_button_Click reports a failed upload and queues
                // nothing.
                json = json.Remove(json.Length - 1, 1);
                json = "{" + json + "}";
                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(json);

                string filename = filename_base + System.IO.Path.GetFileNameWithoutExtension(oWB.Name) + ".json";
                melnovex.UploadActiveJobInputFile(filename,byteArray, 2u);
            }
        }

        /// <summary>
        /// Needs a token, then saves the workbook, uploads in the chosen format and queues the job.
        /// A failed upload returns before the console opens. A failure in setup_excel is reported
        /// and the console still opens.
        /// </summary>
        private void run_button_Click(object sender, RibbonControlEventArgs e)
        {
            if (access_token.Length == 0)
            {
                MessageBox.Show("No access token specified. Visit https://service.melnovex.example", "No Access Token", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            try
            {
                setup_excel();

                try
                {
                    // When the selection matches neither label, nothing is uploaded but the job is
                    // still queued.
                    if (output_dropdown.SelectedItem.ToString() == excel_output.Label)
                        upload_excel();
                    else if (output_dropdown.SelectedItem.ToString() == json_output.Label)
                        upload_json();
                }
                catch
                {
                    MessageBox.Show("Failed to upload file.");
                    return;
                }

                try
                {
                    // Wait blocks the ribbon's thread until the queue request completes.
                    melnovex.QueueActiveJob().Wait();
                }
                catch
                {
                    MessageBox.Show("melnovex service not responding.");
                }
            }
            catch
            {
                MessageBox.Show("Excel still starting up, try again in a few seconds.");
            }
            show_console();

            return;
        }

        /// <summary>
        /// Writes the results if the job has finished, then opens a new console window with the
        /// output so far. Later text reaches this window through updateConsole, because the field
        /// is replaced here.
        /// </summary>
        private void show_console()
        {
            isCompleted(melnovex.IsActiveJobCompleted());
            output = new ConsoleOutput();
            output.addText(melnovex.GetActiveJobConsoleOutput());
            output.Show();
            return;
        }

        /// <summary>
        /// The new picker reuses the projects cached at the last login rather than fetching them
        /// again.
        /// </summary>
        private void change_project_button_Click(object sender, RibbonControlEventArgs e)
        {
            if (projectform != null)
                projectform.Close();

            projectform = new SelectProjectForm(melnovex.GetApplications(),application_projects);
            projectform.ButtonClicked += new System.EventHandler(SelectProjectCallback);
            projectform.Show();
            return;
        }

        /// <summary>
        /// Fetches results and console output for the active job without uploading or queueing.
        /// </summary>
        private void show_results_button_Click(object sender, RibbonControlEventArgs e)
        {
            setup_excel();
            show_console();
        }
        /// <summary>
        /// Non-null only while a picker window is open. SelectProjectCallback closes it and sets it
        /// to null.
        /// </summary>
        private SelectProjectForm projectform;

        /// <summary>
        /// Replaces any sheet of the same name. The indexer throws when no such sheet exists, and
        /// the empty catch ignores that. The new sheet is returned through the ref parameter.
        /// </summary>
        private void addExcelSheet(string sheetname, ref Worksheet sheet)
        {
            if (oXL == null)
            {
                oXL = Globals.melnovex.Application;
                oXL.Visible = true;

            }

            if (oWB == null)
                oWB = oXL.ActiveWorkbook;

           
            try
            {
                Microsoft.Office.Interop.Excel.Worksheet ws = oWB.Worksheets[sheetname];
                ws.Delete();
            }
            catch { };
            sheet = oWB.Worksheets.Add();
            sheet.Name = sheetname;
        }


        /// <summary>
        /// Turns jagged rows into one rectangular array and writes it with a single Value2
        /// assignment. Every value is stored as its ToString text, and null or missing cells become
        /// "". For example, rows of 2 and 1 cells written at (1,1) fill A1:B2, with B2 left empty.
        /// </summary>
        static void WriteArrayList(ref List<object[]> input_data, int row_start, int col_start, ref Worksheet worksheet)
        {
            if (input_data.Count < 1)
                return;

            int rows = input_data.Count;
            int cols = input_data.Max(t => t.Length);

            object[,] output = new object[rows, cols];
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    if (input_data[r - 1].Length < c)
                    { output[r - 1, c - 1] = ""; continue; }

                    if (input_data[r - 1][c - 1] != null)
                        output[r - 1, c - 1] = input_data[r - 1][c - 1].ToString();
                    else
                        output[r - 1, c - 1] = "";
                }
            }
                
            Microsoft.Office.Interop.Excel.Range range1 = worksheet.Cells[row_start, col_start] as Microsoft.Office.Interop.Excel.Range;
            Microsoft.Office.Interop.Excel.Range range2 = worksheet.Cells[rows + row_start - 1, cols + col_start - 1] as Microsoft.Office.Interop.Excel.Range;
            Microsoft.Office.Interop.Excel.Range excel_range = worksheet.Range[range1, range2];
            excel_range.Value2 = output;
        }

        /// <summary>
        /// Makes the newly chosen job active with the same console and completion callbacks.
        /// </summary>
        private void job_dropdown_SelectionChanged(object sender, RibbonControlEventArgs e)
        {
            belveRix.Job job_to_set = job_index_map[job_dropdown.SelectedItemIndex];
            melnovex.SetActiveJob(job_to_set, updateConsole, isCompleted);
        }

        /// <summary>
        /// Excel upload sends the whole workbook and reads neither check box, so both are disabled
        /// for it.
        /// </summary>
        private void output_dropdown_SelectionChanged(object sender, RibbonControlEventArgs e)
        {
            if (output_dropdown.SelectedItem.Label == excel_output.Label)
            {
                collate_checkbox.Enabled = false;
                add_jobname_checkbox.Enabled = false;
            }
            else if (output_dropdown.SelectedItem.Label == json_output.Label)
            {
                collate_checkbox.Enabled = true;
                add_jobname_checkbox.Enabled = true;
            }
        }

        /// <summary>
        /// Created when the ribbon is constructed, with their labels set in Interpreter_Load.
        /// run_button_Click and output_dropdown_SelectionChanged tell the two formats apart by
        /// these labels.
        /// </summary>
        private RibbonDropDownItem excel_output = Globals.Factory.GetRibbonFactory().CreateRibbonDropDownItem();
        private RibbonDropDownItem json_output = Globals.Factory.GetRibbonFactory().CreateRibbonDropDownItem();

        /// <summary>
        /// The check boxes stay disabled until a project is chosen and SetAvailableOptions sets
        /// them.
        /// </summary>
        private void Interpreter_Load(object sender, RibbonUIEventArgs e)
        {
            excel_output.Label = "Excel upload";
            json_output.Label = "Json upload";
            collate_checkbox.Enabled = false;
            add_jobname_checkbox.Enabled = false;
        }
    }
}
