/*
 * Shows a small modal form where a code can be pasted, and the caller reads it through Code once
 * ShowDialog returns OK. The OK handler blocks closing while the trimmed code is empty, and Cancel
 * or Esc closes the form without checking anything.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NormeRo
{
    /// <summary>独立卡密兑换窗口。</summary>
    public class RedeemCdkDialog : Form
    {
        private TextBox _txtCode;
        /// <summary>
        /// A null text is treated as empty before trimming, so "  ABC  " becomes "ABC" and
        /// whitespace-only input becomes empty.
        /// </summary>
        public string Code { get { return (_txtCode.Text ?? "").Trim(); } }

        public RedeemCdkDialog(AlvitixThemePalette pal)
        {
            Text = "卡密（CDK）兑换";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(340, 168);
            BackColor = pal.WindowBg; ForeColor = pal.TextPrimary;
            Font = new Font("Microsoft YaHei UI", 9.2F);

            Label lbl = new Label { Text = "粘贴卡密（手机端 / PC 端 / 快捷指令三端通用）", ForeColor = pal.TextMuted };
            lbl.SetBounds(20, 18, 300, 20);
            Controls.Add(lbl);

            _txtCode = new TextBox
            {
                BackColor = pal.InputBg,
                ForeColor = pal.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 11F)
            };
            _txtCode.SetBounds(20, 46, 300, 30);
            Controls.Add(_txtCode);

            Button btnCancel = new Button { Text = "取消", FlatStyle = FlatStyle.Flat, BackColor = pal.CardBg, ForeColor = pal.TextMuted };
            btnCancel.SetBounds(20, 102, 92, 34);
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnCancel);

            Button btnOk = new Button
            {
                Text = "立即兑换",
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = pal.Accent,
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold)
            };
            // 124 + 196 = 320, which matches the text box's right edge of 20 + 300.
            btnOk.SetBounds(124, 102, 196, 34);
            btnOk.Click += delegate
            {
                // The check runs on the trimmed value, so input made only of spaces is rejected.
                if (string.IsNullOrEmpty(Code))
                {
                    MessageBox.Show(this, "请输入卡密。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(btnOk);

            // Enter runs this validation too, while Esc maps to the Cancel result.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
    }
}
