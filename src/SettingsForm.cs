/*
 * Edits the shared AppSettings.Instance through a fixed dialog: the constructor builds the
 * controls, then copies the current settings into them. Endpoint and schedule-time edits change
 * only the two ListBoxes, as display strings. BtnSave_Click parses those strings back, writes
 * every field, calls Save, raises SettingsSaved and closes with OK. Cancel closes without writing
 * anything back. Endpoints round-trip as "host:port" text, split at the last colon.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BriviTro
{
    /// <summary>
    /// BriviTro [Server] ayarlari - Stream Server (port), Client Manager (client port, paket, sure), Bildirimler (Email/Push).
    /// </summary>
    public class SettingsForm : Form
    {
        // Stream Server
        private GroupBox grpStreamServer;
        private Label lblEndpointList;
        /// <summary>
        /// Holds "host:port" strings in priority order, top first; entry 0 also feeds the single
        /// StreamServerIP/StreamServerPort pair on save.
        /// </summary>
        private ListBox lstEndpoints;
        private Label lblHost;
        private TextBox txtHost;
        private Label lblPort;
        /// <summary>
        /// Range 1–65535, set in InitializeComponent; BtnAdd_Click and deselection reset it to
        /// 4000.
        /// </summary>
        private NumericUpDown numPort;
        private Button btnAdd;
        private Button btnUpdate;
        private Button btnRemove;
        private Button btnUp;
        private Button btnDown;
        private Label lblUsername;
        private TextBox txtUsername;
        private Label lblPassword;
        private TextBox txtPassword;
        private CheckBox checkReconnect;
        private Label lblReconnectInterval;
        /// <summary>
        /// Range 1–3600 seconds; LoadSettingsToUI clamps the stored value into it.
        /// </summary>
        private NumericUpDown numReconnectInterval;

        // Client Manager (IBOF stream/paket için)
        private GroupBox grpClientManager;
        private Label lblClientPort;
        private NumericUpDown numClientPort;
        private Label lblPackageFormat;
        /// <summary>
        /// Index 0 means OPTIMUS and any other selection means DIGER, both when loading and when
        /// saving.
        /// </summary>
        private ComboBox cmbPackageFormat;
        private Label lblBroadcastMs;
        /// <summary>
        /// Range 50–3600000 ms, also used as the clamp bounds on load.
        /// </summary>
        private NumericUpDown numBroadcastMs;
        private Label lblRefreshChunk;
        /// <summary>
        /// Range 1–1000, also used as the clamp bounds on load.
        /// </summary>
        private NumericUpDown numRefreshChunk;

        private Button btnSave;
        private Button btnCancel;
        private ToolTip toolTip1;

        // Alerts group
        private GroupBox grpAlerts;
        private CheckBox chkEnableEmailAlert;
        private CheckBox chkEnablePushAlert;

        // YR Scheduler group
        private GroupBox grpYRScheduler;
        private CheckBox chkYRSchedulerEnabled;
        /// <summary>
        /// Times added through BtnYRAddTime_Click are checked as HH:mm, but times loaded from
        /// settings are shown as stored.
        /// </summary>
        private ListBox lstYRTimes;
        private TextBox txtYRNewTime;
        private Button btnYRAddTime;
        private Button btnYRRemoveTime;

        /// <summary>
        /// Ayarlar basariyla kaydedildiginde tetiklenir.
        /// </summary>
        public event Action SettingsSaved;

        /// <summary>
        /// Owns toolTip1, so disposing the form disposes the tooltip too.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public SettingsForm()
        {
            // The controls must exist before LoadSettingsToUI writes to them, so this order
            // matters.
            InitializeComponent();
            LoadSettingsToUI();
        }

        private void LoadSettingsToUI()
        {
            lstEndpoints.Items.Clear();
            if (AppSettings.Instance.StreamServerEndpoints != null && AppSettings.Instance.StreamServerEndpoints.Count > 0)
            {
                foreach (var ep in AppSettings.Instance.StreamServerEndpoints)
                    lstEndpoints.Items.Add(ep.ToString());
            }
            else
            {
                // With a null or empty endpoint list, the single IP/port pair is shown as the only
                // entry, so saving turns it into a one-item list.
                lstEndpoints.Items.Add($"{AppSettings.Instance.StreamServerIP}:{AppSettings.Instance.StreamServerPort}");
            }

            // Ilk endpointi edit alanlarina yukle
            if (AppSettings.Instance.StreamServerEndpoints != null && AppSettings.Instance.StreamServerEndpoints.Count > 0)
            {
                var first = AppSettings.Instance.StreamServerEndpoints[0];
                txtHost.Text = first.Host;
                numPort.Value = first.Port;
            }
            else
            {
                txtHost.Text = AppSettings.Instance.StreamServerIP;
                numPort.Value = AppSettings.Instance.StreamServerPort;
            }

            txtUsername.Text = AppSettings.Instance.Username ?? string.Empty;
            txtPassword.Text = AppSettings.Instance.Password ?? string.Empty;
            checkReconnect.Checked = AppSettings.Instance.ReconnectBool;
            // Clamping keeps out-of-range stored values from being rejected by the control: a
            // stored 0 becomes max(0,1)=1, and 5000 becomes min(5000,3600)=3600.
            numReconnectInterval.Value = Math.Min(Math.Max(AppSettings.Instance.ReconnectIntervalSeconds, (int)numReconnectInterval.Minimum), (int)numReconnectInterval.Maximum);

            numClientPort.Value = AppSettings.Instance.ClientPort;

            // Items are re-added in a fixed order so the index checks in load and save agree on
            // what 0 means.
            cmbPackageFormat.Items.Clear();
            cmbPackageFormat.Items.Add("OPTIMUS");
            cmbPackageFormat.Items.Add("DIGER");
            // Null defaults to OPTIMUS and matching ignores case and spaces, so " optimus "
            // selects index 0; any other text, such as "XYZ", selects DIGER.
            var pkg = (AppSettings.Instance.ClientPackageFormat ?? "OPTIMUS").Trim().ToUpperInvariant();
            cmbPackageFormat.SelectedIndex = pkg == "OPTIMUS" ? 0 : 1;

            // For example, a stored 20 ms is raised to 50, the control minimum.
            numBroadcastMs.Value = Math.Min(Math.Max(AppSettings.Instance.BroadcastIntervalMs, (int)numBroadcastMs.Minimum), (int)numBroadcastMs.Maximum);

            numRefreshChunk.Value = Math.Min(Math.Max(AppSettings.Instance.RefreshChunkSize, (int)numRefreshChunk.Minimum), (int)numRefreshChunk.Maximum);

            // Alerts
            chkEnableEmailAlert.Checked = AppSettings.Instance.EnableEmailAlert;
            chkEnablePushAlert.Checked = AppSettings.Instance.EnablePushAlert;

            // YR Scheduler
            chkYRSchedulerEnabled.Checked = AppSettings.Instance.YRSchedulerEnabled;

            lstYRTimes.Items.Clear();
            if (AppSettings.Instance.YRScheduledTimes != null)
            {
                foreach (var t in AppSettings.Instance.YRScheduledTimes)
                    lstYRTimes.Items.Add(t);
            }
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            // Duplicates are found by exact string match on "host:port", so "Host:4000" and
            // "host:4000" are both kept.
            var host = (txtHost.Text ?? string.Empty).Trim();
            int port = (int)numPort.Value;
            if (string.IsNullOrEmpty(host))
            {
                MessageBox.Show("Host boş olamaz.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var entry = $"{host}:{port}";
            if (!lstEndpoints.Items.Contains(entry))
            {
                lstEndpoints.Items.Add(entry);
                txtHost.Clear();
                // Fields are cleared only after a successful add; on a duplicate they keep the
                // typed values.
                numPort.Value = 4000;
            }
            else
            {
                MessageBox.Show("Bu endpoint zaten listede var.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void BtnUpdate_Click(object sender, EventArgs e)
        {
            var idx = lstEndpoints.SelectedIndex;
            // Does nothing, with no message, when nothing is selected or the host is blank.
            if (idx < 0) return;
            var host = (txtHost.Text ?? string.Empty).Trim();
            int port = (int)numPort.Value;
            if (string.IsNullOrEmpty(host)) return;
            string entry = $"{host}:{port}";
            lstEndpoints.Items[idx] = entry;
        }

        private void BtnRemove_Click(object sender, EventArgs e)
        {
            var idx = lstEndpoints.SelectedIndex;
            if (idx < 0) return;
            lstEndpoints.Items.RemoveAt(idx);
        }

        private void BtnUp_Click(object sender, EventArgs e)
        {
            var idx = lstEndpoints.SelectedIndex;
            // idx <= 0 covers both no selection (-1) and the top entry.
            if (idx <= 0) return;
            var item = lstEndpoints.Items[idx];
            lstEndpoints.Items.RemoveAt(idx);
            lstEndpoints.Items.Insert(idx - 1, item);
            // RemoveAt drops the selection, so it is restored to let repeated clicks keep moving
            // the same entry.
            lstEndpoints.SelectedIndex = idx - 1;
        }

        private void BtnDown_Click(object sender, EventArgs e)
        {
            var idx = lstEndpoints.SelectedIndex;
            // With three entries, idx 2 is already last (2 >= 3-1), so it returns.
            if (idx < 0 || idx >= lstEndpoints.Items.Count - 1) return;
            var item = lstEndpoints.Items[idx];
            lstEndpoints.Items.RemoveAt(idx);
            lstEndpoints.Items.Insert(idx + 1, item);
            lstEndpoints.SelectedIndex = idx + 1;
        }

        private void LstEndpoints_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Copies the selected entry into the edit fields so BtnUpdate_Click edits what is
            // shown.
            var idx = lstEndpoints.SelectedIndex;
            if (idx < 0)
            {
                txtHost.Text = string.Empty;
                numPort.Value = 4000;
                return;
            }
            var item = lstEndpoints.Items[idx]?.ToString() ?? string.Empty;
            var partsSel = item.Split(':');
            if (partsSel.Length >= 2 && int.TryParse(partsSel[partsSel.Length - 1], out var p))
            {
                var host = string.Join(":", partsSel.Take(partsSel.Length - 1));
                txtHost.Text = host;
                numPort.Value = p;
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // The list is rebuilt from the ListBox; entries whose last part is not an integer
                // are skipped rather than reported.
                AppSettings.Instance.StreamServerEndpoints.Clear();
                foreach (var item in lstEndpoints.Items)
                {
                    var s = item?.ToString()?.Trim() ?? string.Empty;
                    var parts = s.Split(':');
                    if (parts.Length >= 2 && int.TryParse(parts[parts.Length - 1], out var port))
                    {
                        var host = string.Join(":", parts.Take(parts.Length - 1)); // IPv4 veya hostname:port (IPv6 burada eklenmiyor)
                        AppSettings.Instance.StreamServerEndpoints.Add(new StreamServerEndpoint(host, port));
                    }
                }

                // If no entry parsed, StreamServerIP and StreamServerPort keep their previous
                // values.
                if (AppSettings.Instance.StreamServerEndpoints.Count > 0)
                {
                    var first = AppSettings.Instance.StreamServerEndpoints[0];
                    // even though we store full list, keep legacy properties updated to avoid null defaults
                    AppSettings.Instance.StreamServerIP = first.Host;
                    AppSettings.Instance.StreamServerPort = first.Port;
                }

                AppSettings.Instance.Username = (txtUsername.Text ?? string.Empty).Trim();
                AppSettings.Instance.Password = txtPassword.Text ?? string.Empty; // Password genelde trim edilmez
                AppSettings.Instance.ClientPort = (int)numClientPort.Value;
                AppSettings.Instance.ReconnectBool = checkReconnect.Checked;
                AppSettings.Instance.ReconnectIntervalSeconds = (int)numReconnectInterval.Value;
                // Writes back the same index-to-name mapping used in LoadSettingsToUI.
                AppSettings.Instance.ClientPackageFormat = cmbPackageFormat.SelectedIndex == 0 ? "OPTIMUS" : "DIGER";
                AppSettings.Instance.BroadcastIntervalMs = (int)numBroadcastMs.Value;
                
                AppSettings.Instance.RefreshChunkSize = (int)numRefreshChunk.Value;

                // Alerts
                AppSettings.Instance.EnableEmailAlert = chkEnableEmailAlert.Checked;
                AppSettings.Instance.EnablePushAlert = chkEnablePushAlert.Checked;

                // YR Scheduler
                AppSettings.Instance.YRSchedulerEnabled = chkYRSchedulerEnabled.Checked;

                // A new list replaces the stored one, so removed times disappear and order follows
                // the ListBox.
                AppSettings.Instance.YRScheduledTimes = new List<string>();
                foreach (var item in lstYRTimes.Items)
                    AppSettings.Instance.YRScheduledTimes.Add(item?.ToString() ?? string.Empty);

                // Settings are saved before SettingsSaved is raised, so handlers run only after
                // Save returns; a throwing handler does not stop the dialog from closing.
                AppSettings.Instance.Save();
                // Ilgili taraflara ayar degisikligi bildir
                try { SettingsSaved?.Invoke(); } catch { /* ignore handler failures */ }

                MessageBox.Show("Ayarlar kaydedildi.", "Başarılı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Lets the ShowDialog caller tell a saved close from a cancelled one.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                // Any exception, including one from Save, keeps the dialog open, but values
                // assigned before the failure stay in AppSettings.Instance.
                Logger.LogException(ex, "Settings Save Error");
                MessageBox.Show("Ayarlar kaydedilemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Leaves AppSettings.Instance untouched, because all edits live only in the controls
            // until Save.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void BtnYRAddTime_Click(object sender, EventArgs e)
        {
            // Trimming lets " 05:00 " pass; the trimmed text, not a normalized value, is what gets
            // stored.
            var time = (txtYRNewTime.Text ?? string.Empty).Trim();
            
            // Validate time format HH:mm
            if (!TimeSpan.TryParseExact(time, @"hh\:mm", null, out _))
            {
                MessageBox.Show("Geçerli bir saat girin (HH:mm formatı, örn: 05:00)", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            
            // Duplicates are found by exact string match, like the endpoint list.
            if (!lstYRTimes.Items.Contains(time))
            {
                lstYRTimes.Items.Add(time);
                txtYRNewTime.Clear();
            }
            else
            {
                MessageBox.Show("Bu saat zaten listede var.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void BtnYRRemoveTime_Click(object sender, EventArgs e)
        {
            // Does nothing without a selection.
            if (lstYRTimes.SelectedIndex >= 0)
            {
                lstYRTimes.Items.RemoveAt(lstYRTimes.SelectedIndex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components is null only if InitializeComponent never ran, hence the check.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each SuspendLayout and BeginInit here is matched by a ResumeLayout or EndInit at the
        /// end, so layout and numeric value checks run once after all properties are set. The
        /// Minimum and Maximum values set here are the bounds LoadSettingsToUI clamps to, and the
        /// designer values (4000, 10, 811, 1000, 50) are then overwritten by stored settings.
        /// AcceptButton and CancelButton make Enter trigger Save and Esc trigger Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            grpStreamServer = new GroupBox();
            lblEndpointList = new Label();
            lstEndpoints = new ListBox();
            btnUp = new Button();
            btnDown = new Button();
            lblHost = new Label();
            txtHost = new TextBox();
            lblPort = new Label();
            numPort = new NumericUpDown();
            btnAdd = new Button();
            btnUpdate = new Button();
            btnRemove = new Button();
            lblUsername = new Label();
            txtUsername = new TextBox();
            lblPassword = new Label();
            txtPassword = new TextBox();
            checkReconnect = new CheckBox();
            lblReconnectInterval = new Label();
            numReconnectInterval = new NumericUpDown();
            grpClientManager = new GroupBox();
            lblClientPort = new Label();
            numClientPort = new NumericUpDown();
            lblPackageFormat = new Label();
            cmbPackageFormat = new ComboBox();
            lblBroadcastMs = new Label();
            numBroadcastMs = new NumericUpDown();
            lblRefreshChunk = new Label();
            numRefreshChunk = new NumericUpDown();
            btnSave = new Button();
            btnCancel = new Button();
            toolTip1 = new ToolTip(components);
            grpAlerts = new GroupBox();
            chkEnableEmailAlert = new CheckBox();
            chkEnablePushAlert = new CheckBox();
            grpYRScheduler = new GroupBox();
            chkYRSchedulerEnabled = new CheckBox();
            lstYRTimes = new ListBox();
            txtYRNewTime = new TextBox();
            btnYRAddTime = new Button();
            btnYRRemoveTime = new Button();
            grpStreamServer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numPort).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numReconnectInterval).BeginInit();
            grpClientManager.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numClientPort).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numBroadcastMs).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numRefreshChunk).BeginInit();
            grpAlerts.SuspendLayout();
            grpYRScheduler.SuspendLayout();
            SuspendLayout();
            // 
            // grpStreamServer
            // 
            grpStreamServer.Controls.Add(lblEndpointList);
            grpStreamServer.Controls.Add(lstEndpoints);
            grpStreamServer.Controls.Add(btnUp);
            grpStreamServer.Controls.Add(btnDown);
            grpStreamServer.Controls.Add(lblHost);
            grpStreamServer.Controls.Add(txtHost);
            grpStreamServer.Controls.Add(lblPort);
            grpStreamServer.Controls.Add(numPort);
            grpStreamServer.Controls.Add(btnAdd);
            grpStreamServer.Controls.Add(btnUpdate);
            grpStreamServer.Controls.Add(btnRemove);
            grpStreamServer.Location = new Point(12, 12);
            grpStreamServer.Name = "grpStreamServer";
            grpStreamServer.Size = new Size(330, 220);
            grpStreamServer.TabIndex = 0;
            grpStreamServer.TabStop = false;
            grpStreamServer.Text = "Stream Server (öncelikli liste)";
            // 
            // lblEndpointList
            // 
            lblEndpointList.Location = new Point(10, 20);
            lblEndpointList.Name = "lblEndpointList";
            lblEndpointList.Size = new Size(310, 18);
            lblEndpointList.TabIndex = 0;
            lblEndpointList.Text = "Sunucu Listesi (öncelik: yukarıdan aşağıya):";
            // 
            // lstEndpoints
            // 
            lstEndpoints.ItemHeight = 15;
            lstEndpoints.Location = new Point(10, 40);
            lstEndpoints.Name = "lstEndpoints";
            lstEndpoints.Size = new Size(218, 94);
            lstEndpoints.TabIndex = 1;
            lstEndpoints.SelectedIndexChanged += LstEndpoints_SelectedIndexChanged;
            // 
            // btnUp
            // 
            btnUp.Location = new Point(234, 40);
            btnUp.Name = "btnUp";
            btnUp.Size = new Size(40, 30);
            btnUp.TabIndex = 2;
            btnUp.Text = "↑";
            toolTip1.SetToolTip(btnUp, "Seçili öğeyi yukarı taşı");
            btnUp.UseVisualStyleBackColor = true;
            btnUp.Click += BtnUp_Click;
            // 
            // btnDown
            // 
            btnDown.Location = new Point(278, 40);
            btnDown.Name = "btnDown";
            btnDown.Size = new Size(40, 30);
            btnDown.TabIndex = 3;
            btnDown.Text = "↓";
            toolTip1.SetToolTip(btnDown, "Seçili öğeyi aşağı taşı");
            btnDown.UseVisualStyleBackColor = true;
            btnDown.Click += BtnDown_Click;
            // 
            // lblHost
            // 
            lblHost.Location = new Point(10, 146);
            lblHost.Name = "lblHost";
            lblHost.Size = new Size(50, 18);
            lblHost.TabIndex = 6;
            lblHost.Text = "Host/IP:";
            // 
            // txtHost
            // 
            txtHost.Location = new Point(62, 143);
            txtHost.Name = "txtHost";
            txtHost.Size = new Size(166, 23);
            txtHost.TabIndex = 6;
            // 
            // lblPort
            // 
            lblPort.Location = new Point(10, 175);
            lblPort.Name = "lblPort";
            lblPort.Size = new Size(35, 18);
            lblPort.TabIndex = 7;
            lblPort.Text = "Port:";
            // 
            // numPort
            // 
            numPort.Location = new Point(62, 172);
            numPort.Maximum = 65535;
            numPort.Minimum = 1;
            numPort.Name = "numPort";
            numPort.Size = new Size(58, 23);
            numPort.TabIndex = 7;
            numPort.Value = 4000;
            // 
            // btnAdd
            // 
            btnAdd.Location = new Point(234, 76);
            btnAdd.Name = "btnAdd";
            btnAdd.Size = new Size(84, 26);
            btnAdd.TabIndex = 8;
            btnAdd.Text = "Ekle";
            toolTip1.SetToolTip(btnAdd, "Listeye yeni endpoint ekle");
            btnAdd.UseVisualStyleBackColor = true;
            btnAdd.Click += BtnAdd_Click;
            // 
            // btnUpdate
            // 
            btnUpdate.Location = new Point(234, 106);
            btnUpdate.Name = "btnUpdate";
            btnUpdate.Size = new Size(84, 26);
            btnUpdate.TabIndex = 9;
            btnUpdate.Text = "Güncelle";
            toolTip1.SetToolTip(btnUpdate, "Seçili endpoint bilgilerini güncelle");
            btnUpdate.UseVisualStyleBackColor = true;
            btnUpdate.Click += BtnUpdate_Click;
            // 
            // btnRemove
            // 
            btnRemove.Location = new Point(136, 172);
            btnRemove.Name = "btnRemove";
            btnRemove.Size = new Size(84, 26);
            btnRemove.TabIndex = 10;
            btnRemove.Text = "Sil";
            toolTip1.SetToolTip(btnRemove, "Seçili endpointi listeden çıkar");
            btnRemove.UseVisualStyleBackColor = true;
            btnRemove.Click += BtnRemove_Click;
            // 
            // lblUsername
            // 
            lblUsername.Location = new Point(12, 244);
            lblUsername.Name = "lblUsername";
            lblUsername.Size = new Size(80, 18);
            lblUsername.TabIndex = 4;
            lblUsername.Text = "Kullanıcı Adı:";
            // 
            // txtUsername
            // 
            txtUsername.Location = new Point(98, 241);
            txtUsername.Name = "txtUsername";
            txtUsername.Size = new Size(185, 23);
            txtUsername.TabIndex = 4;
            // 
            // lblPassword
            // 
            lblPassword.Location = new Point(12, 273);
            lblPassword.Name = "lblPassword";
            lblPassword.Size = new Size(80, 18);
            lblPassword.TabIndex = 5;
            lblPassword.Text = "Şifre:";
            // 
            // txtPassword
            // 
            txtPassword.Location = new Point(98, 270);
            txtPassword.Name = "txtPassword";
            txtPassword.Size = new Size(185, 23);
            txtPassword.TabIndex = 5;
            txtPassword.UseSystemPasswordChar = true;
            // 
            // checkReconnect
            // 
            checkReconnect.Location = new Point(14, 302);
            checkReconnect.Name = "checkReconnect";
            checkReconnect.Size = new Size(200, 22);
            checkReconnect.TabIndex = 11;
            checkReconnect.Text = "Otomatik bağlan (Reconnect)";
            checkReconnect.UseVisualStyleBackColor = true;
            // 
            // lblReconnectInterval
            // 
            lblReconnectInterval.Location = new Point(214, 305);
            lblReconnectInterval.Name = "lblReconnectInterval";
            lblReconnectInterval.Size = new Size(76, 18);
            lblReconnectInterval.TabIndex = 12;
            lblReconnectInterval.Text = "Aralık (sn):";
            // 
            // numReconnectInterval
            // 
            numReconnectInterval.Location = new Point(290, 302);
            numReconnectInterval.Maximum = 3600;
            numReconnectInterval.Minimum = 1;
            numReconnectInterval.Name = "numReconnectInterval";
            numReconnectInterval.Size = new Size(52, 23);
            numReconnectInterval.TabIndex = 13;
            numReconnectInterval.Value = 10;
            // 
            // grpClientManager
            // 
            grpClientManager.Controls.Add(lblClientPort);
            grpClientManager.Controls.Add(numClientPort);
            grpClientManager.Controls.Add(lblPackageFormat);
            grpClientManager.Controls.Add(cmbPackageFormat);
            grpClientManager.Controls.Add(lblBroadcastMs);
            grpClientManager.Controls.Add(numBroadcastMs);
            grpClientManager.Controls.Add(lblRefreshChunk);
            grpClientManager.Controls.Add(numRefreshChunk);
            grpClientManager.Location = new Point(354, 12);
            grpClientManager.Name = "grpClientManager";
            grpClientManager.Size = new Size(330, 140);
            grpClientManager.TabIndex = 14;
            grpClientManager.TabStop = false;
            grpClientManager.Text = "IBOF Yayın Ayarları";
            // 
            // lblClientPort
            // 
            lblClientPort.Location = new Point(12, 25);
            lblClientPort.Name = "lblClientPort";
            lblClientPort.Size = new Size(80, 18);
            lblClientPort.TabIndex = 0;
            lblClientPort.Text = "Client Port:";
            // 
            // numClientPort
            // 
            numClientPort.Location = new Point(170, 22);
            numClientPort.Maximum = 65535;
            numClientPort.Minimum = 1;
            numClientPort.Name = "numClientPort";
            numClientPort.Size = new Size(80, 23);
            numClientPort.TabIndex = 1;
            numClientPort.Value = 811;
            // 
            // lblPackageFormat
            // 
            lblPackageFormat.Location = new Point(12, 53);
            lblPackageFormat.Name = "lblPackageFormat";
            lblPackageFormat.Size = new Size(70, 18);
            lblPackageFormat.TabIndex = 2;
            lblPackageFormat.Text = "Paket Tipi:";
            // 
            // cmbPackageFormat
            // 
            cmbPackageFormat.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPackageFormat.Location = new Point(170, 50);
            cmbPackageFormat.Name = "cmbPackageFormat";
            cmbPackageFormat.Size = new Size(145, 23);
            cmbPackageFormat.TabIndex = 3;
            // 
            // lblBroadcastMs
            // 
            lblBroadcastMs.Location = new Point(12, 81);
            lblBroadcastMs.Name = "lblBroadcastMs";
            lblBroadcastMs.Size = new Size(155, 18);
            lblBroadcastMs.TabIndex = 4;
            lblBroadcastMs.Text = "Broadcast interval (ms):";
            // 
            // numBroadcastMs
            // 
            numBroadcastMs.Location = new Point(170, 78);
            numBroadcastMs.Maximum = 3600000;
            numBroadcastMs.Minimum = 50;
            numBroadcastMs.Name = "numBroadcastMs";
            numBroadcastMs.Size = new Size(100, 23);
            numBroadcastMs.TabIndex = 5;
            numBroadcastMs.Value = 1000;
            // 
            // lblRefreshChunk
            // 
            lblRefreshChunk.Location = new Point(12, 109);
            lblRefreshChunk.Name = "lblRefreshChunk";
            lblRefreshChunk.Size = new Size(155, 18);
            lblRefreshChunk.TabIndex = 6;
            lblRefreshChunk.Text = "Refresh chunk size (adet):";
            // 
            // numRefreshChunk
            // 
            numRefreshChunk.Location = new Point(170, 106);
            numRefreshChunk.Maximum = 1000;
            numRefreshChunk.Minimum = 1;
            numRefreshChunk.Name = "numRefreshChunk";
            numRefreshChunk.Size = new Size(100, 23);
            numRefreshChunk.TabIndex = 7;
            numRefreshChunk.Value = 50;
            // 
            // grpAlerts
            // 
            grpAlerts.Controls.Add(chkEnableEmailAlert);
            grpAlerts.Controls.Add(chkEnablePushAlert);
            grpAlerts.Location = new Point(354, 158);
            grpAlerts.Name = "grpAlerts";
            grpAlerts.Size = new Size(330, 74);
            grpAlerts.TabIndex = 17;
            grpAlerts.TabStop = false;
            grpAlerts.Text = "Bildirimler";
            // 
            // chkEnableEmailAlert
            // 
            chkEnableEmailAlert.Location = new Point(12, 22);
            chkEnableEmailAlert.Name = "chkEnableEmailAlert";
            chkEnableEmailAlert.Size = new Size(200, 22);
            chkEnableEmailAlert.TabIndex = 0;
            chkEnableEmailAlert.Text = "Hata durumunda Email gönder";
            chkEnableEmailAlert.UseVisualStyleBackColor = true;
            // 
            // chkEnablePushAlert
            // 
            chkEnablePushAlert.Location = new Point(12, 46);
            chkEnablePushAlert.Name = "chkEnablePushAlert";
            chkEnablePushAlert.Size = new Size(200, 22);
            chkEnablePushAlert.TabIndex = 1;
            chkEnablePushAlert.Text = "Hata durumunda Push gönder";
            chkEnablePushAlert.UseVisualStyleBackColor = true;
            // 
            // grpYRScheduler
            // 
            grpYRScheduler.Controls.Add(chkYRSchedulerEnabled);
            grpYRScheduler.Controls.Add(lstYRTimes);
            grpYRScheduler.Controls.Add(txtYRNewTime);
            grpYRScheduler.Controls.Add(btnYRAddTime);
            grpYRScheduler.Controls.Add(btnYRRemoveTime);
            grpYRScheduler.Location = new Point(354, 238);
            grpYRScheduler.Name = "grpYRScheduler";
            grpYRScheduler.Size = new Size(330, 130);
            grpYRScheduler.TabIndex = 18;
            grpYRScheduler.TabStop = false;
            grpYRScheduler.Text = "YR Zamanlayıcı (Data Completion)";
            // 
            // chkYRSchedulerEnabled
            // 
            chkYRSchedulerEnabled.Location = new Point(12, 22);
            chkYRSchedulerEnabled.Name = "chkYRSchedulerEnabled";
            chkYRSchedulerEnabled.Size = new Size(200, 22);
            chkYRSchedulerEnabled.TabIndex = 0;
            chkYRSchedulerEnabled.Text = "YR Zamanlayıcı Aktif";
            chkYRSchedulerEnabled.UseVisualStyleBackColor = true;
            // 
            // lstYRTimes
            // 
            lstYRTimes.ItemHeight = 15;
            lstYRTimes.Location = new Point(12, 48);
            lstYRTimes.Name = "lstYRTimes";
            lstYRTimes.Size = new Size(180, 64);
            lstYRTimes.TabIndex = 1;
            // 
            // txtYRNewTime
            // 
            txtYRNewTime.Location = new Point(200, 48);
            txtYRNewTime.Name = "txtYRNewTime";
            txtYRNewTime.Size = new Size(60, 23);
            txtYRNewTime.TabIndex = 2;
            txtYRNewTime.MaxLength = 5;
            toolTip1.SetToolTip(txtYRNewTime, "HH:mm formatında saat girin (örn: 05:00)");
            // 
            // btnYRAddTime
            // 
            btnYRAddTime.Location = new Point(266, 47);
            btnYRAddTime.Name = "btnYRAddTime";
            btnYRAddTime.Size = new Size(52, 25);
            btnYRAddTime.TabIndex = 3;
            btnYRAddTime.Text = "Ekle";
            btnYRAddTime.UseVisualStyleBackColor = true;
            btnYRAddTime.Click += BtnYRAddTime_Click;
            // 
            // btnYRRemoveTime
            // 
            btnYRRemoveTime.Location = new Point(266, 78);
            btnYRRemoveTime.Name = "btnYRRemoveTime";
            btnYRRemoveTime.Size = new Size(52, 25);
            btnYRRemoveTime.TabIndex = 4;
            btnYRRemoveTime.Text = "Sil";
            btnYRRemoveTime.UseVisualStyleBackColor = true;
            btnYRRemoveTime.Click += BtnYRRemoveTime_Click;
            // 
            // btnSave
            // 
            btnSave.Location = new Point(492, 380);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(90, 32);
            btnSave.TabIndex = 15;
            btnSave.Text = "Kaydet";
            toolTip1.SetToolTip(btnSave, "Değişiklikleri kaydet");
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += BtnSave_Click;
            // 
            // btnCancel
            // 
            btnCancel.Location = new Point(594, 380);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(90, 32);
            btnCancel.TabIndex = 16;
            btnCancel.Text = "İptal";
            toolTip1.SetToolTip(btnCancel, "İptal ve kapat");
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += BtnCancel_Click;
            // 
            // SettingsForm
            // 
            Controls.Add(grpStreamServer);
            Controls.Add(lblUsername);
            Controls.Add(txtUsername);
            Controls.Add(lblPassword);
            Controls.Add(txtPassword);
            Controls.Add(checkReconnect);
            Controls.Add(lblReconnectInterval);
            Controls.Add(numReconnectInterval);
            Controls.Add(grpClientManager);
            Controls.Add(grpAlerts);
            Controls.Add(grpYRScheduler);
            Controls.Add(btnSave);
            Controls.Add(btnCancel);
            ClientSize = new Size(696, 424);
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SettingsForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "IBOF Ayarları";
            AcceptButton = btnSave;
            CancelButton = btnCancel;
            grpStreamServer.ResumeLayout(false);
            grpStreamServer.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numPort).EndInit();
            ((System.ComponentModel.ISupportInitialize)numReconnectInterval).EndInit();
            grpClientManager.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)numClientPort).EndInit();
            ((System.ComponentModel.ISupportInitialize)numBroadcastMs).EndInit();
            ((System.ComponentModel.ISupportInitialize)numRefreshChunk).EndInit();
            grpAlerts.ResumeLayout(false);
            grpYRScheduler.ResumeLayout(false);
            grpYRScheduler.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
