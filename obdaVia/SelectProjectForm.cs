/*
 * A dialog that picks an application and then one of that application's projects. It raises
 * ButtonClicked for its owner only once a project is chosen. Changing the application refills the
 * project list from the dictionary passed to the constructor and selects that list's first
 * project. The owner then reads both choices through GetSelectedApplication and
 * GetSelectedProject.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace obdaVia
{
    /// <summary>
    /// Chooses an application, by display name, and one of its projects, by name. The button
    /// raises ButtonClicked.
    /// </summary>
    public class SelectProjectForm : Form
    {
        public event EventHandler ButtonClicked;

        private ComboBox application_box;
        private ComboBox project_box;
        private Button select_button;

        public SelectProjectForm(IList<belveRix.Application> applications, Dictionary<belveRix.Application, IList<belveRix.Project>> projects)
        {
            // DisplayMember makes each box show that property of its items, while the items
            // themselves stay the belveRix objects that the two getters cast back.
            this.application_box = new ComboBox { Name = "application_box", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 12), Width = 272, DisplayMember = "display_name" };
            this.project_box = new ComboBox { Name = "project_box", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 42), Width = 272, DisplayMember = "name" };
            this.select_button = new Button { Name = "select_button", Text = "Select", Location = new Point(297, 72) };
            // projects needs a key for every application in the list, since the indexer looks up
            // the selected one; an application with an empty list leaves project_box empty and
            // unselected.
            this.application_box.SelectedIndexChanged += (sender, e) =>
            {
                this.project_box.Items.Clear();
                this.project_box.Items.AddRange(projects[GetSelectedApplication()].ToArray());
                if (this.project_box.Items.Count > 0)
                    this.project_box.SelectedIndex = 0;
            };
            this.select_button.Click += (sender, e) =>
            {
                // With no project selected, for example after an application without projects, the
                // click is dropped and the owner is never told.
                if (GetSelectedProject() != null)
                    ButtonClicked?.Invoke(this, e);
            };
            // This runs after the handler is attached, so selecting index 0 already fills
            // project_box with the first application's projects. With no applications, both boxes
            // stay empty and Select does nothing.
            this.application_box.Items.AddRange(applications.ToArray());
            if (applications.Count > 0)
                this.application_box.SelectedIndex = 0;

            this.Controls.AddRange(new Control[] {
                new Label { Text = "Application:", AutoSize = true, Location = new Point(12, 15) }, this.application_box,
                new Label { Text = "Project:", AutoSize = true, Location = new Point(12, 45) }, this.project_box,
                this.select_button });
            // Enter in either box presses Select, which goes through the same project check.
            this.AcceptButton = this.select_button;
            this.ClientSize = new Size(384, 107);
            this.Text = "Select project";
        }

        public belveRix.Application GetSelectedApplication()
        {
            return application_box.SelectedItem as belveRix.Application;
        }

        public belveRix.Project GetSelectedProject()
        {
            return project_box.SelectedItem as belveRix.Project;
        }
    }
}
