/*
 * Shows a list of strings with one button; a click with a row selected stores its text and index,
 * sets DialogResult to OK and closes the form, while a click with nothing selected shows a message
 * and keeps it open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BriraTia
{
    public class ItemSelectionForm : Form
    {
        private ListBox itemlistBox;
        private Button buttonSelect;

        public string SelectedItem { get; private set; }
        /// <summary>
        /// Before any successful click this is 0, not -1, so DialogResult OK is what marks a real
        /// choice.
        /// </summary>
        public int SelectedIndex { get; private set; }

        public ItemSelectionForm(List<string> items, string title = "Item Selection", string btnName = "Select")
        {
            InitializeComponent();

            this.Text = title;
            buttonSelect.Text = btnName;

            // 将传入的项添加到联动框
            itemlistBox.Items.AddRange(items.ToArray());
        }

        private void buttonSelect_Click(object sender, EventArgs e)
        {
            // 检查是否有选中的项
            if (itemlistBox.SelectedIndex != -1)
            {
                SelectedItem = itemlistBox.SelectedItem.ToString();
                SelectedIndex = itemlistBox.SelectedIndex;
                DialogResult = DialogResult.OK;
                Close(); // 关闭窗口
            }
            else
            {
                SelectedIndex = -1;
                MessageBox.Show("Please select an item.");
            }
        }

        private void InitializeComponent()
        {
            this.itemlistBox = new System.Windows.Forms.ListBox();
            this.buttonSelect = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // itemlistBox
            // 
            this.itemlistBox.FormattingEnabled = true;
            this.itemlistBox.Location = new System.Drawing.Point(12, 12);
            this.itemlistBox.Name = "itemlistBox";
            this.itemlistBox.Size = new System.Drawing.Size(329, 95);
            this.itemlistBox.TabIndex = 0;
            // 
            // buttonSelect
            // 
            this.buttonSelect.Location = new System.Drawing.Point(132, 127);
            this.buttonSelect.Name = "buttonSelect";
            this.buttonSelect.Size = new System.Drawing.Size(75, 23);
            this.buttonSelect.TabIndex = 1;
            this.buttonSelect.Text = "buttonSelect";
            this.buttonSelect.UseVisualStyleBackColor = true;
            this.buttonSelect.Click += new System.EventHandler(this.buttonSelect_Click);
            // 
            // ItemSelectionForm
            // 
            this.ClientSize = new System.Drawing.Size(353, 162);
            this.Controls.Add(this.buttonSelect);
            this.Controls.Add(this.itemlistBox);
            this.Name = "ItemSelectionForm";
            this.ResumeLayout(false);
        }
    }

}
