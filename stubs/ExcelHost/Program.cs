// Stand-in for Excel as the host of the add-in, which can't run here: it opens the workbook, loads
// the add-in melnovex with the ApplicationFactory, shows the ribbon's controls above a plain
// read-only view of the sheets, and raises the ribbon's Load. Usage: mono ExcelHost.exe book.xlsx
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
using Microsoft.Office.Tools.Ribbon;

namespace ExcelHost
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application { ActiveWorkbook = new Workbook(args[0]) };
            obdaVia.melnovex addin = new obdaVia.melnovex(new ApplicationFactory(), excel);
            System.Windows.Forms.Application.Run(new HostWindow(addin.Ribbon, excel.ActiveWorkbook));
        }
    }

    /// <summary>
    /// The ribbon above the sheets; the view is refreshed when the workbook changes, since results
    /// arrive from another thread.
    /// </summary>
    class HostWindow : Form
    {
        private readonly Workbook workbook;
        private readonly TabControl sheets = new TabControl { Dock = DockStyle.Fill };
        private int shown = -1;

        public HostWindow(RibbonBase ribbon, Workbook workbook)
        {
            this.workbook = workbook;
            Text = workbook.Name + " - Excel host";
            Width = 1000;
            Height = 600;
            Controls.Add(sheets);
            Controls.Add(ribbon.Control);
            Timer timer = new Timer { Interval = 500, Enabled = true };
            timer.Tick += (s, e) =>
            {
                // Results written from another thread meanwhile are shown at the next tick.
                try { ShowSheets(); }
                catch (Exception) { shown = -1; }
            };
            Shown += (s, e) => ribbon.PerformLoad();
        }

        private void ShowSheets()
        {
            if (shown == workbook.Changes) return;
            shown = workbook.Changes;
            int selected = sheets.SelectedIndex;
            sheets.TabPages.Clear();
            foreach (Worksheet sheet in workbook.Worksheets)
            {
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };
                Range used = sheet.UsedRange;
                for (int c = 1; c <= used.Columns.Count; c++) grid.Columns.Add("c" + c, c.ToString());
                for (int r = 1; r <= used.Rows.Count; r++)
                {
                    object[] row = new object[used.Columns.Count];
                    for (int c = 1; c <= row.Length; c++) row[c - 1] = used.Cells[r, c].Value2;
                    grid.Rows.Add(row);
                }
                TabPage page = new TabPage(sheet.Name);
                page.Controls.Add(grid);
                sheets.TabPages.Add(page);
            }
            if (selected >= 0 && selected < sheets.TabPages.Count) sheets.SelectedIndex = selected;
        }
    }
}
