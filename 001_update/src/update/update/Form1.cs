/*
 * Fills the list when the form loads, one row per entry of Program.UpdateInfos after
 * Program.initialize, with a ○ or × from doUpdate. The button runs Program.doUpdate and then
 * closes the form.
 */
using System;
using System.Windows.Forms;

namespace update
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            Program.initialize();

            foreach (var info in Program.UpdateInfos)
            {
                listView1.Items.Add(new ListViewItem(new string[] { info.appName, info.appVersion.ToString(), info.doUpdate ? "○" : "×" }));
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Program.doUpdate();
            Close();
        }
    }
}
