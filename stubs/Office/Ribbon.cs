// Stand-in for Office's ribbon types (the VSTO runtime), which can't run here. Each control is
// backed by a Windows Forms control, so that a host window shows it and a change made in code
// shows at once. As in Office, Click and SelectionChanged are raised by a user's action only.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.Office.Tools.Excel
{
    public class ApplicationFactory
    {
        private readonly RibbonFactory ribbon_factory = new RibbonFactory();

        public RibbonFactory GetRibbonFactory()
        {
            return ribbon_factory;
        }
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);
    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public class RibbonControlEventArgs : EventArgs { }
    public class RibbonUIEventArgs : EventArgs { }

    public enum RibbonControlIdType { Custom, Office }

    public class RibbonControlId
    {
        public RibbonControlIdType ControlIdType { get; set; }
    }

    public class RibbonFactory
    {
        public RibbonTab CreateRibbonTab() { return new RibbonTab(); }
        public RibbonGroup CreateRibbonGroup() { return new RibbonGroup(); }
        public RibbonButton CreateRibbonButton() { return new RibbonButton(); }
        public RibbonCheckBox CreateRibbonCheckBox() { return new RibbonCheckBox(); }
        public RibbonDropDown CreateRibbonDropDown() { return new RibbonDropDown(); }
        public RibbonDropDownItem CreateRibbonDropDownItem() { return new RibbonDropDownItem(); }
    }

    /// <summary>
    /// A ribbon part and the Windows Forms control that shows it (none for a drop-down item).
    /// </summary>
    public class RibbonComponent : Component
    {
        public Control Control { get; private set; }
        public string Name { get; set; }

        protected RibbonComponent(Control control)
        {
            Control = control;
        }

        public virtual string Label { get { return Control.Text; } set { Control.Text = value; } }
        public bool Enabled { get { return Control.Enabled; } set { Control.Enabled = value; } }

        public void SuspendLayout() { Control.SuspendLayout(); }
        public void ResumeLayout(bool performLayout) { Control.ResumeLayout(performLayout); }
        public void PerformLayout() { Control.PerformLayout(); }
    }

    /// <summary>
    /// Parts added here show their controls in the parent control, in order.
    /// </summary>
    public class RibbonComponentCollection<T> : Collection<T> where T : RibbonComponent
    {
        private readonly Control parent;

        internal RibbonComponentCollection(Control parent)
        {
            this.parent = parent;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            parent.Controls.Add(item.Control);
            parent.Controls.SetChildIndex(item.Control, index);
        }
    }

    public class RibbonBase : RibbonComponent
    {
        public event RibbonUIEventHandler Load;
        public RibbonFactory Factory { get; private set; }
        public IList<RibbonTab> Tabs { get; private set; }
        /// <summary>
        /// RibbonType is only stored here; Office uses it to choose which windows the ribbon is
        /// loaded for, while this stub shows it wherever the host places its control.
        /// </summary>
        public string RibbonType { get; set; }

        public RibbonBase(RibbonFactory factory) : base(new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top })
        {
            Factory = factory;
            Tabs = new RibbonComponentCollection<RibbonTab>(Control);
        }

        /// <summary>
        /// What the host calls once the ribbon is shown, as Office does.
        /// </summary>
        public void PerformLoad()
        {
            Load?.Invoke(this, new RibbonUIEventArgs());
        }
    }

    public class RibbonTab : RibbonComponent
    {
        /// <summary>
        /// ControlIdType is stored but ignored, and every tab gets its own panel, whereas in Office
        /// a tab with ControlIdType Office stands for a built-in tab that the groups join.
        /// </summary>
        public RibbonControlId ControlId { get; private set; }
        public IList<RibbonGroup> Groups { get; private set; }

        internal RibbonTab() : base(new FlowLayoutPanel { AutoSize = true })
        {
            ControlId = new RibbonControlId();
            Groups = new RibbonComponentCollection<RibbonGroup>(Control);
        }
    }

    public class RibbonGroup : RibbonComponent
    {
        public IList<RibbonComponent> Items { get; private set; }

        internal RibbonGroup() : base(new GroupBox { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink })
        {
            FlowLayoutPanel items = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(6, 20) };
            Control.Controls.Add(items);
            Items = new RibbonComponentCollection<RibbonComponent>(items);
        }
    }

    public class RibbonButton : RibbonComponent
    {
        public event RibbonControlEventHandler Click;
        /// <summary>
        /// ShowImage is only stored here, so a set Image is shown whatever its value; in Office a
        /// button shows its image only while ShowImage is true.
        /// </summary>
        public bool ShowImage { get; set; }
        public Image Image { get { return ((Button)Control).Image; } set { ((Button)Control).Image = value; } }

        internal RibbonButton() : base(new Button { AutoSize = true, TextImageRelation = TextImageRelation.ImageBeforeText })
        {
            Control.Click += (s, e) => Click?.Invoke(this, new RibbonControlEventArgs());
        }
    }

    public class RibbonCheckBox : RibbonComponent
    {
        public bool Checked { get { return ((CheckBox)Control).Checked; } set { ((CheckBox)Control).Checked = value; } }

        internal RibbonCheckBox() : base(new CheckBox { AutoSize = true }) { }
    }

    public class RibbonDropDownItem : RibbonComponent
    {
        internal RibbonDropDownItem() : base(null) { }

        public override string Label { get; set; }

        public override string ToString()
        {
            return Label;
        }
    }

    public class RibbonDropDown : RibbonComponent
    {
        public event RibbonControlEventHandler SelectionChanged;
        /// <summary>
        /// The drop-down's Label is kept but never shown, and ShowLabel and ShowItemLabel are
        /// ignored. In Office these decide whether the label and the items' labels appear, while
        /// here items always show their Label through ToString.
        /// </summary>
        public override string Label { get; set; }
        public bool ShowLabel { get; set; }
        public bool ShowItemLabel { get; set; }
        public IList<RibbonDropDownItem> Items { get; private set; }

        private ComboBox Box { get { return (ComboBox)Control; } }
        // Set while code changes the selection, which raises no SelectionChanged.
        private bool quiet;

        internal RibbonDropDown() : base(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 })
        {
            Items = new DropDownItems(this);
            Box.SelectedIndexChanged += (s, e) =>
            {
                if (!quiet) SelectionChanged?.Invoke(this, new RibbonControlEventArgs());
            };
        }

        public int SelectedItemIndex { get { return Box.SelectedIndex; } set { Quietly(() => Box.SelectedIndex = value); } }
        public RibbonDropDownItem SelectedItem { get { return Box.SelectedIndex < 0 ? null : Items[Box.SelectedIndex]; } }

        private void Quietly(Action change)
        {
            quiet = true;
            try { change(); }
            finally { quiet = false; }
        }

        /// <summary>
        /// As in Office, the first item added to an empty drop-down is selected.
        /// </summary>
        private class DropDownItems : Collection<RibbonDropDownItem>
        {
            private readonly RibbonDropDown owner;

            internal DropDownItems(RibbonDropDown owner)
            {
                this.owner = owner;
            }

            protected override void InsertItem(int index, RibbonDropDownItem item)
            {
                base.InsertItem(index, item);
                owner.Quietly(() =>
                {
                    owner.Box.Items.Insert(index, item);
                    if (owner.Box.SelectedIndex < 0) owner.Box.SelectedIndex = 0;
                });
            }

            protected override void ClearItems()
            {
                base.ClearItems();
                owner.Quietly(() => owner.Box.Items.Clear());
            }
        }
    }
}
