/*
 * Wraps one progress bar for file-copy progress: Set fixes the range and rewinds to its start,
 * Addprogess steps one unit, and Maxprogess jumps straight to the end.
 */
using System.Windows.Forms;

namespace TaltaVio
{
    // 更新檔案複製進度
    public partial class progressForm : Form
    {
        public progressForm()
        {
            InitializeComponent();
        }

        // 設定範圍，進度回到最小值
        public void Set(int min, int max)
        {
            progressBar1.Minimum = min;
            progressBar1.Maximum = max;
            progressBar1.Value = min;
        }

        // 前進一格，不超過最大值
        public void Addprogess()
        {
            progressBar1.PerformStep();
        }

        public void Maxprogess()
        {
            progressBar1.Value = progressBar1.Maximum;
        }
    }
}
