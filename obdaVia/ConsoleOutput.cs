/*
 * A read-only, monospaced, unwrapped text window whose text only grows, one appended piece at a
 * time, with line endings made uniform first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace obdaVia
{
    /// <summary>
    /// Shows a job's console output; addText appends to it.
    /// </summary>
    public class ConsoleOutput : Form
    {
        private TextBox output_box;

        public ConsoleOutput()
        {
            this.output_box = new TextBox { Name = "output_box", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };
            this.Controls.Add(this.output_box);
            this.ClientSize = new Size(600, 300);
            this.Text = "melnovex console";
        }

        public void addText(string text)
        {
            // Turning \r\n into \n first keeps the second Replace from doubling it, so "a\r\nb"
            // and "a\nb" both end as "a", Environment.NewLine, "b"; null appends nothing.
            output_box.AppendText((text ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
        }
    }
}
