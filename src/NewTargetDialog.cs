/*
 * Builds a fixed-size modal form that collects a person's name or nickname, a chase direction, a
 * current stage, free-text tags and notes on things to avoid. The constructor lays out each
 * control top-down by advancing a running y coordinate, and the two helper methods create and
 * register each label and text box. The public properties read the controls live when they are
 * called, so the caller reads them after ShowDialog returns OK. The OK button only closes the form
 * once the name is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NormeRo
{
    /// <summary>创建追求目标档案（自动识人）。</summary>
    public class NewTargetDialog : Form
    {
        private readonly AlvitixThemePalette _pal;
        private TextBox _txtName;
        private ComboBox _cmbMode;
        private ComboBox _cmbStage;
        private TextBox _txtTags;
        private TextBox _txtAvoid;

        public string TargetName { get { return _txtName.Text.Trim(); } }
        /// <summary><c>chase_female</c> / <c>chase_male</c>。</summary>
        public string TargetMode
        {
            // Only index 1 maps to chase_male; index 0 and any other index fall back to
            // chase_female.
            get { return _cmbMode.SelectedIndex == 1 ? "chase_male" : "chase_female"; }
        }
        /// <summary>
        /// Math.Max turns an unselected index of -1 into 0. StageKeys is indexed by the combo
        /// position, so its order must match StageNames.
        /// </summary>
        public string TargetStage { get { return StageHelper.StageKeys[Math.Max(0, _cmbStage.SelectedIndex)]; } }
        public List<string> TargetTags
        {
            get
            {
                List<string> tags = new List<string>();
                // Splits on the ASCII comma, the full-width comma, the enumeration comma and the
                // space, so "养猫， 爱喝拿铁" yields two tags. Duplicates are kept.
                foreach (string t in (_txtTags.Text ?? "").Split(new char[] { ',', '，', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string tr = t.Trim();
                    // Trimming also strips whitespace that is not a split character, such as tabs,
                    // and any entry left empty is dropped.
                    if (!string.IsNullOrEmpty(tr)) tags.Add(tr);
                }
                return tags;
            }
        }
        public string AvoidNotes { get { return _txtAvoid.Text.Trim(); } }

        public NewTargetDialog(AlvitixThemePalette pal, string defaultMode, string defaultStage)
        {
            _pal = pal;
            Text = "新建对象档案（云端同步）";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 345);
            BackColor = _pal.WindowBg;
            ForeColor = _pal.TextPrimary;
            Font = new Font("Microsoft YaHei UI", 9F);

            // The left margin is xb and the full row width is w. y is the top of the next row, and
            // it grows after every row.
            int xb = 22, w = 316, y = 16;

            AddLabel("对方微信备注 / 昵称（用于自动识人匹配）", xb, y); y += 20;
            _txtName = AddInput(xb, y, w); y += 36;

            AddLabel("追求方向", xb, y);
            // 164 is the 152-pixel combo width plus a 12-pixel gap, so this label sits over the
            // second combo.
            AddLabel("当前阶段", xb + 164, y);
            y += 20;
            _cmbMode = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _cmbMode.Items.AddRange(StageHelper.ModeNames);
            // The comparison ignores case. A null or unknown mode selects index 0.
            _cmbMode.SelectedIndex = string.Equals(defaultMode, "chase_male", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            _cmbMode.SetBounds(xb, y, 152, 26);
            Controls.Add(_cmbMode);
            _cmbStage = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _cmbStage.Items.AddRange(StageHelper.StageNames);
            // Setting an index outside the item range throws, so GetStageIndex must return a
            // position within StageNames.
            _cmbStage.SelectedIndex = StageHelper.GetStageIndex(defaultStage);
            _cmbStage.SetBounds(xb + 164, y, 152, 26);
            Controls.Add(_cmbStage);
            y += 38;

            AddLabel("TA 的喜好 / 特征标签（逗号隔开，如：养猫,爱喝拿铁）", xb, y); y += 20;
            _txtTags = AddInput(xb, y, w); y += 36;

            AddLabel("避雷事项（如：讨厌查户口 / 不吃香菜）", xb, y); y += 20;
            _txtAvoid = AddInput(xb, y, w); y += 44;

            Button btnCancel = new Button
            {
                Text = "取消",
                FlatStyle = FlatStyle.Flat,
                BackColor = _pal.CardBg,
                ForeColor = _pal.TextMuted
            };
            btnCancel.SetBounds(xb, y, 100, 34);
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnCancel);

            Button btnOk = new Button
            {
                Text = "保存并云端同步",
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = _pal.Accent,
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold)
            };
            // The offset 114 is the cancel width of 100 plus a 14-pixel gap. 114 + 202 = 316 = w,
            // so the right edges line up with the inputs.
            btnOk.SetBounds(xb + 114, y, 202, 34);
            // When the name is empty, the dialog stays open and no result is set.
            btnOk.Click += delegate
            {
                if (string.IsNullOrEmpty(TargetName))
                {
                    MessageBox.Show(this, "请填写对方微信备注或昵称。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(btnOk);

            // Enter goes through the same click handler, including its validation, and Esc returns
            // Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private void AddLabel(string text, int x, int y)
        {
            Label l = new Label { Text = text, ForeColor = _pal.TextMuted, AutoSize = true };
            // AutoSize is set, so the 316 width given here gives way to the size of the text.
            l.SetBounds(x, y, 316, 18);
            Controls.Add(l);
        }
        private TextBox AddInput(int x, int y, int w)
        {
            TextBox t = new TextBox
            {
                BackColor = _pal.InputBg,
                ForeColor = _pal.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle
            };
            t.SetBounds(x, y, w, 26);
            Controls.Add(t);
            return t;
        }
    }
}
