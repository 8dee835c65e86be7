/*
 * Shows a fixed-size dialog with the release history read from a version.json file in the
 * application's base directory. The current version goes in a header label, and each release
 * becomes a tree node holding its changes. The constructor builds the controls and then loads the
 * file; LoadVersionHistory deserializes it into VersionInfo, ReleaseEntry and ChangeEntry and maps
 * each change type to a prefix symbol and a colour. A missing file, a null result or an exception
 * is reported in the header label instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace BriviTro
{
    public class VersionHistoryForm : Form
    {
        private TreeView treeVersions;
        private Label lblCurrentVersion;

        /// <summary>
        /// InitializeComponent must run first, because LoadVersionHistory writes to the label and
        /// tree it creates.
        /// </summary>
        public VersionHistoryForm()
        {
            InitializeComponent();
            LoadVersionHistory();
        }

        /// <summary>
        /// The fill panel is added before the top and bottom panels; WinForms docks the last-added
        /// controls first, so the header and bottom bars take their heights and the tree panel
        /// fills what remains. The close button is placed against the panel's default width and
        /// anchored right, so it keeps its 15-pixel right margin once docking widens the panel.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Versiyon Geçmişi";
            this.Size = new System.Drawing.Size(700, 550);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = System.Drawing.Color.FromArgb(30, 30, 35);
            this.ForeColor = System.Drawing.Color.White;

            // Header Panel
            var headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = System.Drawing.Color.FromArgb(45, 45, 50),
                Padding = new Padding(15, 10, 15, 10)
            };

            var lblTitle = new Label
            {
                Text = "BriviTro - Versiyon Geçmişi",
                Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(100, 180, 255),
                AutoSize = true,
                Location = new System.Drawing.Point(15, 15)
            };
            headerPanel.Controls.Add(lblTitle);

            lblCurrentVersion = new Label
            {
                Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular),
                ForeColor = System.Drawing.Color.FromArgb(180, 180, 180),
                AutoSize = true,
                Location = new System.Drawing.Point(15, 40)
            };
            headerPanel.Controls.Add(lblCurrentVersion);

            // Version Tree
            treeVersions = new TreeView
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.FromArgb(35, 35, 40),
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Segoe UI", 10F),
                BorderStyle = BorderStyle.None,
                FullRowSelect = true,
                ShowLines = true,
                ShowPlusMinus = true,
                ShowRootLines = true,
                ItemHeight = 26
            };

            var treePanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(15, 10, 15, 10),
                BackColor = System.Drawing.Color.FromArgb(30, 30, 35)
            };
            treePanel.Controls.Add(treeVersions);

            // Bottom Panel
            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = System.Drawing.Color.FromArgb(40, 40, 45),
                Padding = new Padding(10)
            };

            var btnClose = new Button
            {
                Text = "Kapat",
                Size = new System.Drawing.Size(100, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.FromArgb(60, 60, 70),
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Segoe UI", 9F),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(80, 80, 90);
            btnClose.Click += (s, e) => Close();
            btnClose.Location = new System.Drawing.Point(bottomPanel.Width - btnClose.Width - 15, 9);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            bottomPanel.Controls.Add(btnClose);

            // Add controls
            this.Controls.Add(treePanel);
            this.Controls.Add(headerPanel);
            this.Controls.Add(bottomPanel);
        }

        private void LoadVersionHistory()
        {
            try
            {
                string versionFile = Path.Combine(AppContext.BaseDirectory, "version.json");
                if (!File.Exists(versionFile))
                {
                    lblCurrentVersion.Text = "version.json bulunamadı";
                    return;
                }

                string json = File.ReadAllText(versionFile);
                // Case-insensitive matching lets keys differ in case from the JsonPropertyName
                // names; a literal null document gives null, handled next, while malformed JSON
                // throws into the catch.
                var versionInfo = JsonSerializer.Deserialize<VersionInfo>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (versionInfo == null)
                {
                    lblCurrentVersion.Text = "Versiyon bilgisi okunamadı";
                    return;
                }

                lblCurrentVersion.Text = $"Mevcut Versiyon: {versionInfo.Version} ({versionInfo.ReleaseDate})";

                // Clear tree
                treeVersions.Nodes.Clear();

                // Add releases
                if (versionInfo.Releases == null) return;
                // Releases appear in file order and only the first is expanded, so the file's
                // first entry is the one shown open.
                foreach (var release in versionInfo.Releases)
                {
                    var releaseNode = new TreeNode($"v{release.Version} - {release.Date}")
                    {
                        ForeColor = System.Drawing.Color.FromArgb(100, 200, 100),
                        NodeFont = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold)
                    };

                    if (release.Changes != null)
                    {
                        foreach (var change in release.Changes)
                        {
                            string prefix = GetChangeTypePrefix(change.Type);
                            var changeNode = new TreeNode($"{prefix} {change.Description}")
                            {
                                ForeColor = GetChangeTypeColor(change.Type)
                            };
                            releaseNode.Nodes.Add(changeNode);
                        }
                    }

                    treeVersions.Nodes.Add(releaseNode);
                }

                // Expand first release
                if (treeVersions.Nodes.Count > 0)
                {
                    treeVersions.Nodes[0].Expand();
                }
            }
            catch (Exception ex)
            {
                lblCurrentVersion.Text = $"Hata: {ex.Message}";
                Logger.LogException(ex, "LoadVersionHistory");
            }
        }

        /// <summary>
        /// Lowercase-invariant matching treats "Fix" and "FIX" alike; a null or unknown type gets a
        /// bullet.
        /// </summary>
        private string GetChangeTypePrefix(string? type)
        {
            return type?.ToLowerInvariant() switch
            {
                "feature" => "✨",
                "fix" => "🔧",
                "improvement" => "📈",
                "breaking" => "⚠\uFE0F",
                _ => "•"
            };
        }

        /// <summary>
        /// Uses the same type keys as GetChangeTypePrefix; a null or unknown type stays white.
        /// </summary>
        private System.Drawing.Color GetChangeTypeColor(string? type)
        {
            return type?.ToLowerInvariant() switch
            {
                "feature" => System.Drawing.Color.FromArgb(100, 200, 255),
                "fix" => System.Drawing.Color.FromArgb(255, 180, 100),
                "improvement" => System.Drawing.Color.FromArgb(180, 255, 180),
                "breaking" => System.Drawing.Color.FromArgb(255, 100, 100),
                _ => System.Drawing.Color.White
            };
        }
    }

    public class VersionInfo
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";
        [JsonPropertyName("releaseDate")]
        public string ReleaseDate { get; set; } = "";
        /// <summary>
        /// Left null when the JSON has no releases key; LoadVersionHistory then fills only the
        /// header label.
        /// </summary>
        [JsonPropertyName("releases")]
        public List<ReleaseEntry> Releases { get; set; }
    }

    public class ReleaseEntry
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";
        [JsonPropertyName("date")]
        public string Date { get; set; } = "";
        [JsonPropertyName("changes")]
        public List<ChangeEntry> Changes { get; set; }
    }

    public class ChangeEntry
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "";
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";
    }
}
