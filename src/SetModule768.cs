/*
 * Shows the module table from PV.tbModule in a grid, lets the user assign a channel to each module
 * and set two network options, and saves both. Loading the form sets PV.bSetting and starts
 * tmrModule. While PV.bConnOrbit is set, each tick calls IfOrbit3.readOrbit and copies PV.ChData
 * into the grid's value column. Both save handlers pause tmrModule while they work and restart it
 * afterwards. Closing stops the timer and clears the flag.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace ReadOrbit3
{
    public class SetModule768 : Form
    {
        private IContainer components;
        private Timer tmrTime;
        private ToolStripStatusLabel sslTime;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel sslLogoValvazo;
        private Button btnSaveModule;
        private Button btnSaveConfig;
        private GroupBox groupBox1;
        private Label label1;
        private ComboBox cboNetSpeed;
        private ComboBox cboReadType;
        private Label label2;
        private Timer tmrModule;
        private DataGridView dtgModule;
        private Button btnClose;
        private DataGridViewTextBoxColumn Column1;
        private DataGridViewTextBoxColumn Column2;
        private DataGridViewTextBoxColumn Column3;
        private DataGridViewTextBoxColumn Column4;
        private DataGridViewTextBoxColumn Column5;
        private DataGridViewComboBoxColumn ColChannel;
        private DataGridViewTextBoxColumn Column6;

        public SetModule768()
        {
            InitializeComponent();

            // One dropdown entry per read module, as a two-digit label: with PV.cntReadModule = 3
            // the items are CH01, CH02 and CH03. btnSaveModule_Click parses this exact format
            // back.
            for(int i = 0; i < PV.cntReadModule; ++i)
            {
                ColChannel.Items.Add( "CH" + (i + 1).ToString("D2") );
            }
        }

        private void SetModule768_Load(object sender, EventArgs e)
        {
            // PV.bSetting stays true until btnClose_Click clears it.
            PV.bSetting = true;
            cboNetSpeed.Text = PV.NetSpeed;
            cboReadType.Text = PV.ReadType;

            loadDtgModule();

            tmrModule.Enabled = true;
        }

        /// <summary>
        /// DataGridView 데이터 설정
        /// </summary>
        private void loadDtgModule()
        {
            dtgModule.DataSource = PV.tbModule;
        }

        private void btnSaveConfig_Click(object sender, EventArgs e)
        {
            tmrModule.Enabled = false;
            // Burst reading is refused above 32 modules. The timer is restarted before returning
            // so live values keep updating.
            if (cboReadType.Text == "ReadBurst" && PV.cntReadModule > 32)
            {
                MessageBox.Show("ReadBurst로 읽을 수 있는 모듈 수는 32 개 이하입니다.", "Error");
                tmrModule.Enabled = true;
                return;
            }

            // The values are written to the ini store first, then copied into PV. The device is
            // reconfigured only when a connection is open.
            PF.Setinivalue("Orbit3", "NetSpeed", cboNetSpeed.Text);
            PF.Setinivalue("Orbit3", "ReadType", cboReadType.Text);

            PV.NetSpeed = cboNetSpeed.Text;
            PV.ReadType = cboReadType.Text;

            if(PV.bConnOrbit)
            {
                IfOrbit3.setNetSpeed();
            }

            MessageBox.Show("저장되었습니다.", "설정");
            tmrModule.Enabled = true;

        }

        private void btnSaveModule_Click(object sender, EventArgs e)
        {
            // With no read modules, nothing is written and the timer is left as it was.
            if (PV.cntReadModule > 0)
            {
                tmrModule.Enabled = false;

                for (int i = 0; i < dtgModule.RowCount; i++)
                {
                    // Column 5 is ColChannel. For "CH07", Substring(2, 2) gives "07", so nIndex =
                    // 6, a zero-based channel. Row i is written to orbModules[i], so rows map to
                    // modules by position.
                    int nIndex = int.Parse(dtgModule[5, i].Value.ToString().Substring(2, 2)) - 1;
                    IfOrbit3.orbModules[i].RemapIndex = nIndex;
                }

                // The remap is applied only after every index is set. The table is then rebuilt
                // and the grid rebound so it shows the new order.
                IfOrbit3.orbModules.ApplyRemap();
                IfOrbit3.loadModuleTable();
                loadDtgModule();

                MessageBox.Show("저장되었습니다.", "모듈정보");
                tmrModule.Enabled = true;
            }
            else
            {
                MessageBox.Show("저장할 모듈이 없습니다.", "모듈정보");
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            tmrModule.Enabled = false;
            PV.bSetting = false;

            this.Close();
        }

        /// <summary>
        /// 실시간 측정값 읽기
        /// </summary>
        private void tmrModule_Tick(object sender, EventArgs e)
        {
            if (PV.bConnOrbit)
            {
                // readOrbit runs first so that PV.ChData holds the latest readings. Row i then
                // shows ChData[i] in column 6.
                IfOrbit3.readOrbit();

                for (int i = 0; i < dtgModule.Rows.Count; i++)
                {
                    try
                    {
                        dtgModule[6, i].Value = PV.ChData[i].ToString();
                    }
                    catch (Exception ex)
                    {
                        // A failing row shows its message, and the loop goes on to the next row.
                        MessageBox.Show(ex.Message);
                    }

                }
                
            }
        }

        private void tmrTime_Tick(object sender, EventArgs e)
        {
            sslTime.Text = PF.getDateTime();
        }

        /// <summary>
        /// Row Count Paint
        /// </summary>
        private void dtgModule_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            // The text rectangle is the row header less 4 pixels, so the right-aligned 1-based row
            // number stays clear of the header edge.
            System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(e.RowBounds.Location.X,
            e.RowBounds.Location.Y,
            ((DataGridView)sender).RowHeadersWidth - 4,
            e.RowBounds.Height);

            if (e.RowIndex > -1)
                TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(),
                    ((DataGridView)sender).RowHeadersDefaultCellStyle.Font,
                    rectangle, ((DataGridView)sender).RowHeadersDefaultCellStyle.ForeColor,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
        }

        /// <summary>
        /// The components container owns both timers, so disposing it stops and releases them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// tmrTime (1000 ms) is enabled here, but tmrModule (50 ms) stays off until the form loads.
        /// Each column's DataPropertyName binds it to the matching column of PV.tbModule.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SetModule768));
            DataGridViewCellStyle headerStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();
            this.tmrTime = new Timer(this.components);
            this.sslTime = new ToolStripStatusLabel();
            this.statusStrip1 = new StatusStrip();
            this.sslLogoValvazo = new ToolStripStatusLabel();
            this.btnSaveModule = new Button();
            this.btnSaveConfig = new Button();
            this.groupBox1 = new GroupBox();
            this.label1 = new Label();
            this.cboNetSpeed = new ComboBox();
            this.cboReadType = new ComboBox();
            this.label2 = new Label();
            this.tmrModule = new Timer(this.components);
            this.dtgModule = new DataGridView();
            this.btnClose = new Button();
            this.Column1 = new DataGridViewTextBoxColumn();
            this.Column2 = new DataGridViewTextBoxColumn();
            this.Column3 = new DataGridViewTextBoxColumn();
            this.Column4 = new DataGridViewTextBoxColumn();
            this.Column5 = new DataGridViewTextBoxColumn();
            this.ColChannel = new DataGridViewComboBoxColumn();
            this.Column6 = new DataGridViewTextBoxColumn();
            this.statusStrip1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((ISupportInitialize)(this.dtgModule)).BeginInit();
            this.SuspendLayout();
            // 
            // tmrTime
            // 
            this.tmrTime.Enabled = true;
            this.tmrTime.Interval = 1000;
            this.tmrTime.Tick += new EventHandler(this.tmrTime_Tick);
            // 
            // sslTime
            // 
            this.sslTime.BorderSides = ToolStripStatusLabelBorderSides.Right;
            this.sslTime.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.sslTime.Font = new Font("맑은 고딕", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(129)));
            this.sslTime.Name = "sslTime";
            this.sslTime.Size = new Size(892, 29);
            this.sslTime.Spring = true;
            this.sslTime.Text = "yyyy-MM-dd  HH:mm:ss";
            // 
            // statusStrip1
            // 
            this.statusStrip1.Font = new Font("맑은 고딕", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(129)));
            this.statusStrip1.Items.AddRange(new ToolStripItem[] {
            this.sslTime,
            this.sslLogoValvazo});
            this.statusStrip1.Location = new Point(0, 674);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new Size(1016, 34);
            this.statusStrip1.TabIndex = 25;
            // 
            // sslLogoValvazo
            // 
            this.sslLogoValvazo.AutoSize = false;
            this.sslLogoValvazo.BackgroundImage = ((Image)(resources.GetObject("sslLogoValvazo.BackgroundImage")));
            this.sslLogoValvazo.BackgroundImageLayout = ImageLayout.None;
            this.sslLogoValvazo.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.sslLogoValvazo.ImageScaling = ToolStripItemImageScaling.None;
            this.sslLogoValvazo.Name = "sslLogoValvazo";
            this.sslLogoValvazo.Size = new Size(109, 29);
            // 
            // btnSaveModule
            // 
            this.btnSaveModule.AutoSize = true;
            this.btnSaveModule.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnSaveModule.Location = new Point(843, 314);
            this.btnSaveModule.Name = "btnSaveModule";
            this.btnSaveModule.Size = new Size(119, 30);
            this.btnSaveModule.TabIndex = 24;
            this.btnSaveModule.Text = "모듈 정보 저장";
            this.btnSaveModule.UseVisualStyleBackColor = true;
            this.btnSaveModule.Click += new EventHandler(this.btnSaveModule_Click);
            // 
            // btnSaveConfig
            // 
            this.btnSaveConfig.AutoSize = true;
            this.btnSaveConfig.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnSaveConfig.Location = new Point(62, 149);
            this.btnSaveConfig.Name = "btnSaveConfig";
            this.btnSaveConfig.Size = new Size(84, 30);
            this.btnSaveConfig.TabIndex = 18;
            this.btnSaveConfig.Text = "설정 저장";
            this.btnSaveConfig.UseVisualStyleBackColor = true;
            this.btnSaveConfig.Click += new EventHandler(this.btnSaveConfig_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.BackColor = Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.groupBox1.Controls.Add(this.btnSaveConfig);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.cboNetSpeed);
            this.groupBox1.Controls.Add(this.cboReadType);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Location = new Point(791, 11);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(213, 199);
            this.groupBox1.TabIndex = 23;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "설정";
            // 
            // label1
            // 
            this.label1.BackColor = SystemColors.Control;
            this.label1.BorderStyle = BorderStyle.Fixed3D;
            this.label1.Location = new Point(16, 43);
            this.label1.Name = "label1";
            this.label1.Size = new Size(80, 28);
            this.label1.TabIndex = 3;
            this.label1.Text = "NetSpeed";
            this.label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // cboNetSpeed
            // 
            this.cboNetSpeed.FormattingEnabled = true;
            this.cboNetSpeed.Items.AddRange(new object[] {
            "Low",
            "High",
            "UltraHigh"});
            this.cboNetSpeed.Location = new Point(96, 43);
            this.cboNetSpeed.Name = "cboNetSpeed";
            this.cboNetSpeed.Size = new Size(100, 28);
            this.cboNetSpeed.TabIndex = 4;
            // 
            // cboReadType
            // 
            this.cboReadType.FormattingEnabled = true;
            this.cboReadType.Items.AddRange(new object[] {
            "Normal",
            "ReadBurst"});
            this.cboReadType.Location = new Point(96, 96);
            this.cboReadType.Name = "cboReadType";
            this.cboReadType.Size = new Size(100, 28);
            this.cboReadType.TabIndex = 13;
            // 
            // label2
            // 
            this.label2.BackColor = SystemColors.Control;
            this.label2.BorderStyle = BorderStyle.Fixed3D;
            this.label2.Location = new Point(16, 96);
            this.label2.Name = "label2";
            this.label2.Size = new Size(80, 28);
            this.label2.TabIndex = 12;
            this.label2.Text = "측정방법";
            this.label2.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // tmrModule
            // 
            this.tmrModule.Interval = 50;
            this.tmrModule.Tick += new EventHandler(this.tmrModule_Tick);
            // 
            // dtgModule
            // 
            this.dtgModule.AllowUserToAddRows = false;
            this.dtgModule.AllowUserToDeleteRows = false;
            this.dtgModule.BackgroundColor = SystemColors.Control;
            this.dtgModule.BorderStyle = BorderStyle.Fixed3D;
            headerStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            headerStyle.BackColor = SystemColors.Control;
            headerStyle.Font = new Font("맑은 고딕", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(129)));
            headerStyle.ForeColor = SystemColors.WindowText;
            headerStyle.SelectionBackColor = SystemColors.Highlight;
            headerStyle.SelectionForeColor = SystemColors.HighlightText;
            headerStyle.WrapMode = DataGridViewTriState.True;
            this.dtgModule.ColumnHeadersDefaultCellStyle = headerStyle;
            this.dtgModule.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dtgModule.Columns.AddRange(new DataGridViewColumn[] {
            this.Column1,
            this.Column2,
            this.Column3,
            this.Column4,
            this.Column5,
            this.ColChannel,
            this.Column6});
            cellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            cellStyle.BackColor = SystemColors.Window;
            cellStyle.Font = new Font("맑은 고딕", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(129)));
            cellStyle.ForeColor = SystemColors.ControlText;
            cellStyle.SelectionBackColor = SystemColors.Highlight;
            cellStyle.SelectionForeColor = SystemColors.HighlightText;
            cellStyle.WrapMode = DataGridViewTriState.False;
            this.dtgModule.DefaultCellStyle = cellStyle;
            this.dtgModule.Location = new Point(2, 1);
            this.dtgModule.Name = "dtgModule";
            this.dtgModule.RowTemplate.Height = 35;
            this.dtgModule.Size = new Size(783, 663);
            this.dtgModule.TabIndex = 22;
            this.dtgModule.RowPostPaint += new DataGridViewRowPostPaintEventHandler(this.dtgModule_RowPostPaint);
            // 
            // btnClose
            // 
            this.btnClose.AutoSize = true;
            this.btnClose.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnClose.Location = new Point(952, 633);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(49, 30);
            this.btnClose.TabIndex = 21;
            this.btnClose.Text = "닫기";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // Column1
            // 
            this.Column1.DataPropertyName = "ModuleID";
            this.Column1.HeaderText = "모듈 ID";
            this.Column1.Name = "Column1";
            this.Column1.Width = 110;
            // 
            // Column2
            // 
            this.Column2.DataPropertyName = "ModuleType";
            this.Column2.HeaderText = "모듈 타입";
            this.Column2.Name = "Column2";
            this.Column2.Width = 97;
            // 
            // Column3
            // 
            this.Column3.DataPropertyName = "DeviceType";
            this.Column3.HeaderText = "장치 타입";
            this.Column3.Name = "Column3";
            this.Column3.Width = 130;
            // 
            // Column4
            // 
            this.Column4.DataPropertyName = "UnitsOfMeasure";
            this.Column4.HeaderText = "측정단위";
            this.Column4.Name = "Column4";
            this.Column4.Width = 95;
            // 
            // Column5
            // 
            this.Column5.DataPropertyName = "Address";
            this.Column5.HeaderText = "주소";
            this.Column5.Name = "Column5";
            this.Column5.Width = 66;
            // 
            // ColChannel
            // 
            this.ColChannel.DataPropertyName = "Channel";
            this.ColChannel.HeaderText = "채널";
            this.ColChannel.Name = "ColChannel";
            this.ColChannel.Width = 95;
            // 
            // Column6
            // 
            this.Column6.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.Column6.DataPropertyName = "Value";
            this.Column6.HeaderText = "측정값";
            this.Column6.Name = "Column6";
            // 
            // SetModule768
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new Size(1016, 708);
            this.ControlBox = false;
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.btnSaveModule);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.dtgModule);
            this.Controls.Add(this.btnClose);
            this.Font = new Font("맑은 고딕", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(129)));
            this.FormBorderStyle = FormBorderStyle.Fixed3D;
            this.Name = "SetModule768";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Orbit 모듈 설정";
            this.WindowState = FormWindowState.Maximized;
            this.Load += new EventHandler(this.SetModule768_Load);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((ISupportInitialize)(this.dtgModule)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
