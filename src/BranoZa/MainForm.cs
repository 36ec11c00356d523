/*
 * Builds the importer's single window: a three-tab input area (online catalog, single object, bulk
 * floors) next to a summary panel made of one state label and one output log. Every tab reports
 * into that same label and log, so whichever action ran last decides what they show. Each action
 * reads the controls and hands the values to a static service: ImporterService analyzes and
 * installs one model, BulkImporterService scans and installs floor placements, and
 * OnlineCatalogService with OnlinePackageInstaller lists, downloads and installs packages. The two
 * game-folder boxes mirror each other. Bulk install reuses the records from the last scan, which
 * travel in grid row tags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BranoZa
{
    /// <summary>
    /// The window and its event handlers. Controls are created once in the constructor and then
    /// laid out by the Build* methods. Those methods configure the readonly fields in place, so
    /// every field must exist before the layout is built.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Shared palette. These are static so the static layout helpers (AddMini, NewTextBox,
        /// StyleButton and the rest) can use them without an instance.
        /// </summary>
        private static readonly Color Bg = Color.FromArgb(17, 21, 28);
        private static readonly Color Card = Color.FromArgb(27, 33, 43);
        private static readonly Color Field = Color.FromArgb(38, 46, 59);
        private static readonly Color Accent = Color.FromArgb(229, 64, 82);
        private static readonly Color Muted = Color.FromArgb(155, 166, 184);

        /// <summary>
        /// Single-object inputs. ReadSettings copies all of these into an ImportSettings each time
        /// Analyze or Install runs, so no value is cached between clicks.
        /// </summary>
        private readonly TextBox gamePath;
        private readonly TextBox dffPath;
        private readonly TextBox txdPath;
        private readonly TextBox colPath;
        private readonly TextBox modelName;
        /// <summary>
        /// The spin box accepts every integer from 11830 to 15999, including the gaps named in the
        /// ID hint label. Whether an ID is usable is left to the analysis.
        /// </summary>
        private readonly NumericUpDown modelId;
        private readonly NumericUpDown x;
        private readonly NumericUpDown y;
        private readonly NumericUpDown z;
        private readonly NumericUpDown rx;
        private readonly NumericUpDown ry;
        private readonly NumericUpDown rz;
        private readonly NumericUpDown distance;
        private readonly NumericUpDown interior;
        /// <summary>
        /// When checked, the settings ask for a static placement in SAMP.ipl. The success message
        /// also switches its wording on this flag.
        /// </summary>
        private readonly CheckBox staticPlacement;
        /// <summary>
        /// Shared read-only log. Analyze, Install, the bulk methods and the catalog methods all
        /// overwrite it completely instead of appending.
        /// </summary>
        private readonly RichTextBox output;
        private readonly Label stateLabel;
        /// <summary>
        /// Enabled only by a successful Analyze and disabled by a failed one or an exception.
        /// Install still re-validates before it acts.
        /// </summary>
        private readonly Button installButton;
        /// <summary>
        /// Bulk-floor inputs. Scanning fills bulkGrid, and installing reads the checked rows back
        /// from it.
        /// </summary>
        private readonly TextBox bulkFolder;
        private readonly NumericUpDown bulkStartId;
        private readonly NumericUpDown bulkDrawDistance;
        private readonly CheckBox bulkRecursive;
        private readonly DataGridView bulkGrid;
        private readonly Button bulkInstallButton;
        /// <summary>
        /// A second view of the game folder for the online tab. The constructor keeps it mirrored
        /// with gamePath.
        /// </summary>
        private readonly TextBox onlineGamePath;
        private readonly ComboBox catalogChannel;
        private readonly DataGridView catalogGrid;
        private readonly Button catalogRefreshButton;
        private readonly Button catalogInstallButton;
        /// <summary>
        /// Sync status line on the online tab. It changes text and colour during sync and install.
        /// </summary>
        private readonly Label catalogStatus;
        /// <summary>
        /// Replaced by each successful sync. Grid rows hold the package objects themselves in their
        /// tags, so installs read the tag rather than this list.
        /// </summary>
        private List<OnlinePackage> onlinePackages = new List<OnlinePackage>();
        /// <summary>
        /// Null until the first scan. InstallBulk rescans when this is null or invalid.
        /// </summary>
        private BulkScan lastBulkScan;

        public MainForm()
        {
            // All controls are created before any layout builder runs, because BuildOnlineInputs,
            // BuildBulkInputs, BuildInputs and BuildSummary style and place these exact instances.
            gamePath = NewTextBox();
            dffPath = NewTextBox();
            txdPath = NewTextBox();
            colPath = NewTextBox();
            modelName = NewTextBox();
            // Arguments are minimum, maximum, default and decimal places, so this is an ID box
            // from 11830 to 15999 that starts at 15065 with no decimals.
            modelId = NewNumber(11830, 15999, 15065, 0);
            // Coordinates keep six decimal places so that typed or pasted world positions are not
            // rounded by the control.
            x = NewNumber(-100000, 100000, 1167.697631m, 6);
            y = NewNumber(-100000, 100000, -1311.200134m, 6);
            z = NewNumber(-100000, 100000, 1018.330017m, 6);
            // Rotations are limited to ±360 degrees with three decimals. ReadSettings passes them
            // on as doubles.
            rx = NewNumber(-360, 360, 0, 3);
            ry = NewNumber(-360, 360, 0, 3);
            rz = NewNumber(-360, 360, 0, 3);
            // Draw distance runs from 30 to 1000. The bulk tab uses the same range but defaults to
            // 1000 instead of 300.
            distance = NewNumber(30, 1000, 300, 1);
            interior = NewNumber(0, 255, 0, 0);
            staticPlacement = new CheckBox();
            output = new RichTextBox();
            stateLabel = new Label();
            installButton = new Button();
            bulkFolder = NewTextBox();
            // The bulk start ID range, 15065–15499, sits inside the single-object range. 15499 is
            // also the fixed upper limit that ScanBulk passes to the scanner.
            bulkStartId = NewNumber(15065, 15499, 15065, 0);
            bulkDrawDistance = NewNumber(30, 1000, 1000, 1);
            bulkRecursive = new CheckBox();
            bulkGrid = new DataGridView();
            bulkInstallButton = new Button();
            onlineGamePath = NewTextBox();
            catalogChannel = new ComboBox();
            catalogGrid = new DataGridView();
            catalogRefreshButton = new Button();
            catalogInstallButton = new Button();
            catalogStatus = new Label();
            Text = "GalvoRix Object Importer";
            ClientSize = new Size(1180, 800);
            MinimumSize = new Size(1060, 740);
            BackColor = Bg;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            StartPosition = FormStartPosition.CenterScreen;
            // Lets files and folders be dropped anywhere on the window. OnDragEnter accepts only
            // file drops, and OnDragDrop routes them into the single-object fields.
            AllowDrop = true;
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;
            // Docking is applied from the last-added control backward, so the header, added
            // second, claims the top strip first. The Fill-docked body then takes the rest.
            // Reversing these two lines would let the body cover the header.
            Controls.Add(BuildBody());
            Controls.Add(BuildHeader());
            // Keeps the two game-folder boxes identical. When one box copies its text to the
            // other, the other's handler finds equal text and stops, so the two handlers never
            // loop.
            gamePath.TextChanged += delegate
            {
                if (!string.Equals(onlineGamePath.Text, gamePath.Text, StringComparison.Ordinal))
                    onlineGamePath.Text = gamePath.Text;
            };
            onlineGamePath.TextChanged += delegate
            {
                if (!string.Equals(gamePath.Text, onlineGamePath.Text, StringComparison.Ordinal))
                    gamePath.Text = onlineGamePath.Text;
            };
            // Runs after the mirroring handlers are attached, so a game folder found by
            // ApplyDefaults also shows up on the online tab.
            ApplyDefaults();
            // A quiet analysis runs only when all four paths are already filled, for example after
            // ApplyDefaults found exactly one DFF, one TXD and one COL next to the program and a
            // valid game folder. Otherwise the log keeps its starting text.
            if (gamePath.TextLength > 0 && dffPath.TextLength > 0 && txdPath.TextLength > 0 && colPath.TextLength > 0)
                Analyze(true);
        }

        private Control BuildHeader()
        {
            // Fixed 92-pixel top strip. The title and subtitle are placed absolutely, and a
            // 3-pixel accent bar is docked at its bottom.
            Panel header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.FromArgb(21, 26, 35), Padding = new Padding(28, 18, 28, 12) };
            Label title = new Label { Text = "GALVORIX  /  CLIENT IMPORTER", AutoSize = true, Font = new Font("Segoe UI Semibold", 17), ForeColor = Color.White, Location = new Point(28, 17) };
            Label sub = new Label { Text = "Synchronized vehicles, skins, and collision-safe custom objects", AutoSize = true, ForeColor = Muted, Location = new Point(31, 55) };
            Panel accent = new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = Accent };
            header.Controls.Add(title); header.Controls.Add(sub); header.Controls.Add(accent);
            return header;
        }

        private Control BuildBody()
        {
            // Two columns sharing the width 61/39. The left holds the tabs and the right holds the
            // shared summary panel.
            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 1, BackColor = Bg };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 61f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 39f));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            body.Controls.Add(BuildLeftTabs(), 0, 0);
            body.Controls.Add(BuildSummary(), 1, 0);
            return body;
        }

        private Control BuildLeftTabs()
        {
            TabControl tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9.5f), Padding = new Point(18, 6) };
            TabPage single = new TabPage("Single object") { BackColor = Bg, Padding = new Padding(0, 8, 0, 0) };
            TabPage bulk = new TabPage("Bulk floors") { BackColor = Bg, Padding = new Padding(0, 8, 0, 0) };
            TabPage online = new TabPage("Online catalog") { BackColor = Bg, Padding = new Padding(0, 8, 0, 0) };
            single.Controls.Add(BuildInputs());
            bulk.Controls.Add(BuildBulkInputs());
            online.Controls.Add(BuildOnlineInputs());
            // The online tab is added first, so it is the one selected when the window opens, even
            // though its content is built last.
            tabs.TabPages.Add(online);
            tabs.TabPages.Add(single);
            tabs.TabPages.Add(bulk);
            return tabs;
        }

        private Control BuildOnlineInputs()
        {
            // Three rows: fixed-height settings card, the catalog grid filling the middle, and a
            // fixed 58-pixel action bar.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Bg };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 132));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, BackColor = Card, Padding = new Padding(16) };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
            // Row cursor passed by ref. Each AddPathRow or AddControlRow call places its controls
            // at the current row and advances it.
            int r = 0;
            AddPathRow(top, ref r, "GTA folder", onlineGamePath, true, "Folder containing gta_sa.exe and SAMP\\custom.img");
            FlowLayoutPanel packageRow = NewFlow();
            catalogChannel.DropDownStyle = ComboBoxStyle.DropDownList;
            catalogChannel.BackColor = Field; catalogChannel.ForeColor = Color.White;
            catalogChannel.Width = 112;
            catalogChannel.Items.AddRange(new object[] { "Stable", "Testing" });
            // Item order matters: RefreshOnlineCatalogAsync maps index 1 to "testing" and every
            // other index to "stable".
            catalogChannel.SelectedIndex = 0;
            catalogChannel.Margin = new Padding(0, 3, 10, 2);
            packageRow.Controls.Add(catalogChannel);
            Label catalogUrl = new Label { Text = "importer.rp-catalog.example", AutoSize = true, ForeColor = Muted, Margin = new Padding(4, 8, 0, 0) };
            packageRow.Controls.Add(catalogUrl);
            AddControlRow(top, ref r, "Channel", packageRow, "Stable is player-ready; Testing is for admin verification");
            catalogStatus.Text = "Connect to the shared catalog to see published vehicles and skins.";
            catalogStatus.AutoSize = true; catalogStatus.ForeColor = Muted;
            catalogStatus.Margin = new Padding(0, 8, 0, 0);
            AddControlRow(top, ref r, "Sync", catalogStatus, "Every download is SHA-256 verified before installation");

            // Must run before the grid is placed in the layout, so its columns and handlers exist
            // before the first sync adds rows.
            ConfigureCatalogGrid();
            Panel actions = new Panel { Dock = DockStyle.Fill, BackColor = Card, Padding = new Padding(16, 9, 16, 7) };
            catalogRefreshButton.Text = "SYNC CATALOG";
            StyleButton(catalogRefreshButton, false);
            catalogRefreshButton.Location = new Point(16, 10); catalogRefreshButton.Width = 130;
            // The handlers are async void lambdas. Each awaited method catches its own exceptions,
            // so none should escape to the message loop.
            catalogRefreshButton.Click += async delegate { await RefreshOnlineCatalogAsync(); };
            catalogInstallButton.Text = "INSTALL SELECTED";
            StyleButton(catalogInstallButton, true);
            catalogInstallButton.Location = new Point(158, 10); catalogInstallButton.Width = 166;
            // Stays off until a sync selects a row. The catalog grid's SelectionChanged handler
            // and the finally blocks re-enable it.
            catalogInstallButton.Enabled = false;
            catalogInstallButton.Click += async delegate { await InstallSelectedOnlinePackageAsync(); };
            Button portal = MakeButton("ADMIN PORTAL", false);
            portal.Location = new Point(336, 10); portal.Width = 132;
            // Opens the admin page through the shell's default handler for the address.
            portal.Click += delegate { System.Diagnostics.Process.Start("https://importer.rp-catalog.example"); };
            actions.Controls.Add(catalogRefreshButton); actions.Controls.Add(catalogInstallButton); actions.Controls.Add(portal);
            layout.Controls.Add(top, 0, 0); layout.Controls.Add(catalogGrid, 0, 1); layout.Controls.Add(actions, 0, 2);
            return layout;
        }

        private void ConfigureCatalogGrid()
        {
            // Read-only, single-row selection. An install always targets exactly one package.
            catalogGrid.Dock = DockStyle.Fill;
            catalogGrid.BackgroundColor = Color.FromArgb(13, 17, 23);
            catalogGrid.BorderStyle = BorderStyle.None;
            catalogGrid.GridColor = Color.FromArgb(55, 64, 78);
            catalogGrid.RowHeadersVisible = false;
            catalogGrid.AllowUserToAddRows = false;
            catalogGrid.AllowUserToDeleteRows = false;
            catalogGrid.AllowUserToResizeRows = false;
            catalogGrid.ReadOnly = true;
            catalogGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            catalogGrid.MultiSelect = false;
            catalogGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            catalogGrid.EnableHeadersVisualStyles = false;
            catalogGrid.ColumnHeadersDefaultCellStyle.BackColor = Field;
            catalogGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            catalogGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Field;
            catalogGrid.DefaultCellStyle.BackColor = Color.FromArgb(22, 27, 35);
            catalogGrid.DefaultCellStyle.ForeColor = Color.White;
            catalogGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(75, 44, 56);
            catalogGrid.DefaultCellStyle.SelectionForeColor = Color.White;
            catalogGrid.RowTemplate.Height = 36;
            // Column order must match the argument order of Rows.Add in RefreshOnlineCatalogAsync:
            // state, type, name, target, version, author, size.
            catalogGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "State", HeaderText = "Status", FillWeight = 60 });
            catalogGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = "Type", FillWeight = 48 });
            catalogGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Package", HeaderText = "Package", FillWeight = 130 });
            catalogGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Target", HeaderText = "Target", FillWeight = 78 });
            catalogGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Version", HeaderText = "Version", FillWeight = 54 });
            catalogGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Author", HeaderText = "Author", FillWeight = 78 });
            catalogGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Size", HeaderText = "Size", FillWeight = 45 });
            catalogGrid.SelectionChanged += delegate
            {
                // Install is allowed only with exactly one row selected and the refresh button
                // enabled. Sync and install disable the refresh button while they run, so it
                // doubles as a busy flag that blocks a second install.
                catalogInstallButton.Enabled = catalogGrid.SelectedRows.Count == 1 && catalogRefreshButton.Enabled;
            };
            catalogGrid.CellDoubleClick += async delegate (object sender, DataGridViewCellEventArgs e)
            {
                // Header double-clicks arrive with RowIndex -1 and are ignored. The Enabled check
                // applies the same busy and selection rule as the button.
                if (e.RowIndex >= 0 && catalogInstallButton.Enabled) await InstallSelectedOnlinePackageAsync();
            };
        }

        private Control BuildBulkInputs()
        {
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Bg };
            // Same three-row shape as the online tab, with a slightly taller settings card.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 142));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, BackColor = Card, Padding = new Padding(16) };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
            int r = 0;
            AddPathRow(top, ref r, "Floor folder", bulkFolder, true, "Folder containing PWN files with CreateDynamicObject placements");
            FlowLayoutPanel modeRow = NewFlow();
            // Only the draw distance is read at install time. Start ID and recursion are read when
            // the folder is scanned.
            AddMini(modeRow, "Draw", bulkDrawDistance);
            bulkRecursive.Text = "Include subfolders + deduplicate";
            // Checked by default. Its value is passed to BulkImporterService.Scan as the recursive
            // flag.
            bulkRecursive.Checked = true;
            bulkRecursive.AutoSize = true;
            bulkRecursive.ForeColor = Color.White;
            bulkRecursive.Margin = new Padding(8, 6, 0, 0);
            modeRow.Controls.Add(bulkRecursive);
            AddControlRow(top, ref r, "Mode", modeRow, "Uses the original GTA model IDs from each PWN; no custom DFF, TXD, COL, or new IDs");
            Label mapping = new Label { Text = "Interior IDs are read from // interior id N headers or legacy intID_N filenames.", AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 6, 0, 0) };
            AddControlRow(top, ref r, "Detection", mapping, "Every source object keeps its exact model, position, and rotation");

            ConfigureBulkGrid();
            Panel actions = new Panel { Dock = DockStyle.Fill, BackColor = Card, Padding = new Padding(16, 9, 16, 7) };
            // A non-quiet scan: an invalid result also plays the exclamation sound.
            Button scanButton = MakeButton("SCAN FOLDER", false);
            scanButton.Location = new Point(16, 10); scanButton.Width = 126;
            scanButton.Click += delegate { ScanBulk(false); };
            bulkInstallButton.Text = "INSTALL SELECTED";
            StyleButton(bulkInstallButton, true);
            bulkInstallButton.Location = new Point(154, 10); bulkInstallButton.Width = 166;
            // Enabled only by a valid scan. InstallBulk also rescans itself if the last scan is
            // missing or invalid.
            bulkInstallButton.Enabled = false;
            bulkInstallButton.Click += delegate { InstallBulk(); };
            actions.Controls.Add(scanButton);
            actions.Controls.Add(bulkInstallButton);
            layout.Controls.Add(top, 0, 0); layout.Controls.Add(bulkGrid, 0, 1); layout.Controls.Add(actions, 0, 2);
            return layout;
        }

        private void ConfigureBulkGrid()
        {
            bulkGrid.Dock = DockStyle.Fill;
            bulkGrid.BackgroundColor = Color.FromArgb(13, 17, 23);
            bulkGrid.BorderStyle = BorderStyle.None;
            bulkGrid.GridColor = Color.FromArgb(55, 64, 78);
            bulkGrid.RowHeadersVisible = false;
            bulkGrid.AllowUserToAddRows = false;
            bulkGrid.AllowUserToDeleteRows = false;
            bulkGrid.AllowUserToResizeRows = false;
            bulkGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Multi-selection is allowed, but InstallBulk ignores the selection and installs only
            // rows whose Use box is ticked.
            bulkGrid.MultiSelect = true;
            bulkGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            bulkGrid.EnableHeadersVisualStyles = false;
            bulkGrid.ColumnHeadersDefaultCellStyle.BackColor = Field;
            bulkGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            bulkGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Field;
            bulkGrid.DefaultCellStyle.BackColor = Color.FromArgb(22, 27, 35);
            bulkGrid.DefaultCellStyle.ForeColor = Color.White;
            bulkGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(75, 44, 56);
            bulkGrid.DefaultCellStyle.SelectionForeColor = Color.White;
            // Use is the only editable column. InstallBulk reads it by the name "Use", so the name
            // must stay as it is. The remaining columns follow the argument order of Rows.Add in
            // ScanBulk.
            bulkGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Use", HeaderText = "Use", FillWeight = 34 });
            bulkGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ID", HeaderText = "Native IDs", ReadOnly = true, FillWeight = 72 });
            bulkGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Model", HeaderText = "Source", ReadOnly = true, FillWeight = 120 });
            bulkGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Interior", HeaderText = "Interior", ReadOnly = true, FillWeight = 54 });
            bulkGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Parts", HeaderText = "Parts", ReadOnly = true, FillWeight = 44 });
            bulkGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Position", HeaderText = "Placement center", ReadOnly = true, FillWeight = 150 });
        }

        private Control BuildInputs()
        {
            // The scrolling outer panel lets the auto-sized form card grow taller than the tab
            // without clipping fields.
            Panel panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 0, 12, 0) };
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, BackColor = Card, Padding = new Padding(18) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
            // Row cursor shared by every AddSection, AddPathRow and AddControlRow call below. The
            // action bar uses its final value.
            int row = 0;
            AddSection(grid, ref row, "TARGET INSTALLATION");
            AddPathRow(grid, ref row, "GTA folder", gamePath, true, "Folder containing gta_sa.exe and SAMP\\custom.img");
            AddSection(grid, ref row, "SOURCE ASSETS");
            AddPathRow(grid, ref row, "DFF model", dffPath, false, "RenderWare model");
            AddPathRow(grid, ref row, "TXD textures", txdPath, false, "Texture dictionary");
            AddPathRow(grid, ref row, "COL collision", colPath, false, "Collision is renamed internally when needed");
            AddSection(grid, ref row, "OBJECT DEFINITION");
            AddControlRow(grid, ref row, "Model name", modelName, "Archive-safe name; the files are installed under this name");
            FlowLayoutPanel idRow = NewFlow();
            idRow.Controls.Add(modelId);
            // Informational only: the modelId control itself accepts every value from 11830 to
            // 15999, so the gaps shown here are not enforced by the control.
            Label idRange = new Label { Text = "SAMP.IDE 11830–12799  /  CUSTOM.IDE 15065–15499 or 15520–15999", AutoSize = true, ForeColor = Muted, Margin = new Padding(12, 8, 0, 0) };
            idRow.Controls.Add(idRange);
            AddControlRow(grid, ref row, "Model ID", idRow, "Must be unused in the matching IDE file");
            FlowLayoutPanel position = NewFlow(); AddMini(position, "X", x); AddMini(position, "Y", y); AddMini(position, "Z", z);
            AddControlRow(grid, ref row, "Position", position, "World coordinates");
            FlowLayoutPanel rotation = NewFlow(); AddMini(rotation, "RX", rx); AddMini(rotation, "RY", ry); AddMini(rotation, "RZ", rz);
            AddControlRow(grid, ref row, "Rotation", rotation, "Euler degrees; converted to an IPL quaternion");
            FlowLayoutPanel stream = NewFlow(); AddMini(stream, "Draw", distance); AddMini(stream, "Interior", interior);
            AddControlRow(grid, ref row, "Streaming", stream, "IDE draw distance and IPL render level");
            // Checked by default, so a full install also writes a static placement unless the user
            // opts out.
            staticPlacement.Text = "Add an always-present map placement to SAMP\\SAMP.ipl";
            staticPlacement.Checked = true;
            staticPlacement.AutoSize = true;
            staticPlacement.ForeColor = Color.White;
            staticPlacement.Margin = new Padding(0, 8, 0, 5);
            AddControlRow(grid, ref row, "Placement", staticPlacement, "Uncheck to install the model only and use the generated Pawn CreateObject line");

            // The action bar is added by hand rather than through AddRow. It therefore needs its
            // own row style, its column-1 position with a span of two, and its own row++.
            Panel actions = new Panel { Height = 56, Dock = DockStyle.Fill };
            // A non-quiet analysis: the user gets the exclamation sound when validation fails.
            Button analyze = MakeButton("ANALYZE", false); analyze.Location = new Point(0, 9); analyze.Click += delegate { Analyze(false); };
            installButton.Text = "INSTALL SAFELY"; StyleButton(installButton, true); installButton.Location = new Point(132, 9); installButton.Width = 158;
            // Install re-reads and re-validates the inputs, so it does not depend on Analyze
            // having been clicked first.
            installButton.Click += delegate { Install(); };
            actions.Controls.Add(analyze); actions.Controls.Add(installButton);
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            grid.Controls.Add(actions, 1, row);
            grid.SetColumnSpan(actions, 2);
            row++;
            panel.Controls.Add(grid);
            return panel;
        }

        private Control BuildSummary()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = Card, Padding = new Padding(18) };
            // Fixed rows for the state label and the workflow text. The output log fills the rest
            // of the column.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Card };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 148));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            stateLabel.Text = "READY TO ANALYZE"; stateLabel.ForeColor = Color.FromArgb(105, 211, 145); stateLabel.Font = new Font("Segoe UI Semibold", 11); stateLabel.Dock = DockStyle.Top; stateLabel.Height = 34;
            Label workflow = new Label
            {
                Text = "Safe local installation\r\n\r\n• Online vehicles/skins: verified DFF + TXD replacements\r\n• Custom objects: IMG, IDE and optional IPL registration\r\n• Bulk floors: native collision placements\r\n\r\nEvery changed file is backed up before installation.",
                Dock = DockStyle.Top,
                Height = 148,
                ForeColor = Muted
            };
            output.Dock = DockStyle.Fill;
            output.BackColor = Color.FromArgb(13, 17, 23);
            output.ForeColor = Color.FromArgb(213, 220, 230);
            output.BorderStyle = BorderStyle.None;
            output.ReadOnly = true;
            output.Font = new Font("Consolas", 9);
            // Starting text. The first action on any tab replaces it.
            output.Text = "Open Online catalog and click SYNC CATALOG to get approved GalvoRix vehicles and skins.\n\nYou can also drop a DFF, TXD, COL, or GTA folder anywhere on this window.";
            layout.Controls.Add(stateLabel, 0, 0);
            layout.Controls.Add(workflow, 0, 1);
            layout.Controls.Add(output, 0, 2);
            panel.Controls.Add(layout);
            return panel;
        }

        private void ApplyDefaults()
        {
            // Looks for a "floors" folder next to the executable. If one exists, it feeds both the
            // single-object paths and the bulk folder.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string floors = Path.Combine(baseDir, "floors");
            if (Directory.Exists(floors))
            {
                // Each path is filled only when exactly one file of that type exists, so a folder
                // with two DFFs leaves the DFF box empty rather than guessing. Only the top level
                // is searched.
                string[] dffs = Directory.GetFiles(floors, "*.dff");
                string[] txds = Directory.GetFiles(floors, "*.txd");
                string[] cols = Directory.GetFiles(floors, "*.col");
                if (dffs.Length == 1) dffPath.Text = dffs[0];
                if (txds.Length == 1) txdPath.Text = txds[0];
                if (cols.Length == 1) colPath.Text = cols[0];
                // The model name is derived only from the DFF file name, run through
                // ImporterService.NormalizeName. TXD and COL names are ignored.
                if (dffs.Length == 1) modelName.Text = ImporterService.NormalizeName(Path.GetFileNameWithoutExtension(dffs[0]));
            }
            if (Directory.Exists(floors)) bulkFolder.Text = floors;
            string gta = @"C:\Users\Player\Desktop\Games\gta\gta roleplay customveh - Copy";
            // The game folder is filled only when this fixed path passes LooksLikeGameDirectory.
            // Otherwise gamePath stays empty and the constructor skips the quiet analysis.
            if (ImporterService.LooksLikeGameDirectory(gta)) gamePath.Text = gta;
        }

        /// <summary>
        /// Validates the single-object inputs and writes the result to the shared log. quiet only
        /// suppresses the failure sound; labels, log and install button are updated either way.
        /// </summary>
        private void Analyze(bool quiet)
        {
            try
            {
                ImportSettings settings = ReadSettings();
                Analysis result = ImporterService.Analyze(settings);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Lines are grouped as errors, warnings, then details, with fixed-width prefixes
                // so the Consolas log lines up.
                foreach (string error in result.Errors) sb.AppendLine("ERROR  " + error);
                foreach (string warning in result.Warnings) sb.AppendLine("WARN   " + warning);
                foreach (string detail in result.Details) sb.AppendLine("OK     " + detail);
                // The Pawn snippet is appended only when the analysis produced one, after a blank
                // line.
                if (!string.IsNullOrEmpty(result.PawnSnippet))
                {
                    sb.AppendLine();
                    sb.AppendLine("Pawn fallback / server placement:");
                    sb.AppendLine(result.PawnSnippet);
                }
                output.Text = sb.ToString();
                // Three states: valid without warnings, valid with warnings, or invalid. Only
                // validity affects the colour and the install button.
                stateLabel.Text = result.IsValid ? (result.Warnings.Count == 0 ? "VALIDATED" : "VALIDATED WITH WARNINGS") : "NEEDS ATTENTION";
                stateLabel.ForeColor = result.IsValid ? Color.FromArgb(105, 211, 145) : Color.FromArgb(255, 116, 128);
                installButton.Enabled = result.IsValid;
                if (!quiet && !result.IsValid) System.Media.SystemSounds.Exclamation.Play();
            }
            catch (Exception ex)
            {
                output.Text = "ERROR  " + ex.Message;
                stateLabel.Text = "NEEDS ATTENTION";
                stateLabel.ForeColor = Color.FromArgb(255, 116, 128);
                installButton.Enabled = false;
            }
        }

        private void Install()
        {
            ImportSettings settings;
            // Input errors here are shown in a dialog instead of the log, and installation stops
            // before any analysis.
            try { settings = ReadSettings(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Invalid input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A fresh analysis guards against inputs that changed since the last Analyze click.
            Analysis result = ImporterService.Analyze(settings);
            // On failure, rerunning the non-quiet Analyze puts the reasons in the log and plays
            // the sound. Nothing is installed.
            if (!result.IsValid) { Analyze(false); return; }
            // The confirmation shows the normalized lowercase name and the invariant-culture ID
            // the install will actually use.
            DialogResult answer = MessageBox.Show(
                this,
                "Install model " + settings.ModelName + " as ID " + settings.ModelId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "?\r\n\r\nThe importer will create timestamped backups first.",
                "Confirm safe installation",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);
            if (answer != DialogResult.OK) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                // Runs synchronously on the UI thread, so the window stays unresponsive until it
                // returns. The returned backup string is shown in the success log.
                string backup = ImporterService.Install(settings);
                stateLabel.Text = "INSTALLED";
                stateLabel.ForeColor = Color.FromArgb(105, 211, 145);
                // Folder and file names come from ImporterService constants and
                // GetDefinitionFileName, so this message changes when those do.
                output.Text = "SUCCESS\n\n" +
                    "Installed " + settings.ModelName + ".dff/.txd into SAMP\\custom.img and its COL into modloader\\" + ImporterService.CollisionModFolderName + "\\" + ImporterService.SharedCollisionFileName + "\n" +
                    "Registered ID " + settings.ModelId.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " in SAMP\\" + ImporterService.GetDefinitionFileName(settings.ModelId) + "\n" +
                    (settings.AddStaticPlacement ? "Added static placement to SAMP\\SAMP.ipl\n" : "Static IPL placement was not requested\n") +
                    "\nBackup:\n" + backup + "\n\nPawn alternative:\n" + result.PawnSnippet;
                MessageBox.Show(this, "Installation completed. Keep the backup until you have tested in-game.", "BranoZa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                stateLabel.Text = "INSTALLATION FAILED"; stateLabel.ForeColor = Color.FromArgb(255, 116, 128);
                output.Text = "ERROR\n\n" + ex.Message + "\n\nAny partially changed files were rolled back when possible.";
                MessageBox.Show(this, ex.Message, "Installation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Scans the bulk folder, rebuilds the grid from the scan result, and reports a summary.
        /// quiet only suppresses the failure sound.
        /// </summary>
        private void ScanBulk(bool quiet)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // Arguments are the folder, the start ID, a fixed upper ID of 15499, the recursion
                // flag and the game folder. The result replaces lastBulkScan even when it is
                // invalid.
                lastBulkScan = BulkImporterService.Scan(
                    bulkFolder.Text.Trim(),
                    (int)bulkStartId.Value,
                    15499,
                    bulkRecursive.Checked,
                    gamePath.Text.Trim());
                // Clearing first means ticks from an earlier scan are lost. Each new row starts
                // from its record's Include value.
                bulkGrid.Rows.Clear();
                foreach (BulkFloorRecord record in lastBulkScan.Records)
                {
                    // Lists the distinct model IDs of a record's placements. For example,
                    // placements with IDs 1234, 1234 and 5678 show as "1234/5678".
                    string ids = string.Join("/", record.Placements.Select(p => p.ModelId).Distinct().Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray());
                    int index = bulkGrid.Rows.Add(
                        record.Include,
                        ids,
                        Path.GetFileNameWithoutExtension(record.PwnPath),
                        record.Interior,
                        record.SourceObjectCount,
                        ImporterService.F(record.X) + ", " + ImporterService.F(record.Y) + ", " + ImporterService.F(record.Z));
                    // The record rides in the row tag so InstallBulk can recover it directly
                    // instead of re-matching by file name.
                    bulkGrid.Rows[index].Tag = record;
                }
                var sb = new System.Text.StringBuilder();
                foreach (string error in lastBulkScan.Errors) sb.AppendLine("ERROR  " + error);
                foreach (string warning in lastBulkScan.Warnings) sb.AppendLine("WARN   " + warning);
                // The OK summary appears only when at least one record was found. Otherwise only
                // errors and warnings are shown.
                if (lastBulkScan.Records.Count > 0)
                {
                    sb.AppendLine("OK     " + lastBulkScan.Records.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " unique PWN floor definitions found.");
                    // Totals SourceObjectCount over all records, ticked or not, so it can exceed
                    // what a partial install writes.
                    sb.AppendLine("OK     " + lastBulkScan.Records.Sum(r => r.SourceObjectCount).ToString(System.Globalization.CultureInfo.InvariantCulture) + " exact native GTA placements will be written.");
                    sb.AppendLine("OK     Custom DFF/TXD/COL files and custom model IDs are not used.");
                    sb.AppendLine();
                    sb.AppendLine("Every IPL entry uses hidden area 500; filename intID is retained for identification and reporting.");
                }
                output.Text = sb.ToString();
                stateLabel.Text = lastBulkScan.IsValid ? (lastBulkScan.Warnings.Count == 0 ? "BULK SET VALIDATED" : "BULK SET VALIDATED WITH WARNINGS") : "BULK SET NEEDS ATTENTION";
                stateLabel.ForeColor = lastBulkScan.IsValid ? Color.FromArgb(105, 211, 145) : Color.FromArgb(255, 116, 128);
                // Install is enabled only by a valid scan. An exception in the scan disables it
                // below.
                bulkInstallButton.Enabled = lastBulkScan.IsValid;
                if (!quiet && !lastBulkScan.IsValid) System.Media.SystemSounds.Exclamation.Play();
            }
            catch (Exception ex)
            {
                output.Text = "ERROR  " + ex.Message;
                stateLabel.Text = "BULK SET NEEDS ATTENTION";
                stateLabel.ForeColor = Color.FromArgb(255, 116, 128);
                bulkInstallButton.Enabled = false;
            }
            finally { Cursor = Cursors.Default; }
        }

        private void InstallBulk()
        {
            // Rescans when there is no scan or the last one was invalid. A rescan rebuilds the
            // grid, which resets the Use ticks.
            if (lastBulkScan == null || !lastBulkScan.IsValid) ScanBulk(false);
            // Still missing or invalid after the rescan: ScanBulk has already shown the reasons,
            // so this just stops.
            if (lastBulkScan == null || !lastBulkScan.IsValid) return;
            // Commits a checkbox click still in edit mode. Without it, the last ticked or unticked
            // box could be missing from Cell.Value when it is read below.
            bulkGrid.EndEdit();
            var selected = new List<BulkFloorRecord>();
            foreach (DataGridViewRow row in bulkGrid.Rows)
            {
                BulkFloorRecord record = row.Tag as BulkFloorRecord;
                // An unset cell counts as unticked. Rows without a record tag are skipped.
                bool include = Convert.ToBoolean(row.Cells["Use"].Value ?? false, System.Globalization.CultureInfo.InvariantCulture);
                if (record != null && include) selected.Add(record);
            }
            // Nothing ticked stops here with a warning, before any confirmation or file change.
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Select at least one floor.", "Bulk import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult answer = MessageBox.Show(
                this,
                "Install the native collision placements from " + selected.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " floor definitions in hidden area 500?\r\n\r\nLegacy custom floor entries and the CLEO visibility script will be removed. Timestamped backups will be created first.",
                "Confirm bulk installation",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);
            if (answer != DialogResult.OK) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                // Passes only the ticked records and the draw distance, converted from decimal to
                // double. The returned string holds the backup and report location shown below.
                string backup = BulkImporterService.Install(gamePath.Text.Trim(), selected, (double)bulkDrawDistance.Value);
                stateLabel.Text = "BULK INSTALL COMPLETE"; stateLabel.ForeColor = Color.FromArgb(105, 211, 145);
                output.Text = "SUCCESS\n\nInstalled native collision placements for " + selected.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " floor definitions.\nCustom floor assets were removed; SAMP\\SAMP.ipl now references GTA's original collision-enabled models." +
                    "\nGalvoRixInvisibleFloors.cs was removed; no CLEO script is used.\nEach placement keeps its exact PWN position/rotation and is assigned to hidden area 500." +
                    "\n\nBackup and generated report:\n" + backup;
                MessageBox.Show(this, "Bulk installation completed. Test the client before publishing these files through the launcher.", "BranoZa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                stateLabel.Text = "BULK INSTALL FAILED"; stateLabel.ForeColor = Color.FromArgb(255, 116, 128);
                output.Text = "ERROR\n\n" + ex.Message + "\n\nAny partially changed files were rolled back when possible.";
                MessageBox.Show(this, ex.Message, "Bulk installation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }
        }

        private async System.Threading.Tasks.Task RefreshOnlineCatalogAsync()
        {
            // Both catalog buttons are off for the whole sync. Because the refresh button is off,
            // the grid's SelectionChanged rule also keeps install off while rows are added.
            catalogRefreshButton.Enabled = false;
            catalogInstallButton.Enabled = false;
            catalogStatus.Text = "Connecting securely and checking published packages...";
            catalogStatus.ForeColor = Muted;
            try
            {
                // Channel index 1 maps to "testing" and any other index to "stable", matching the
                // order of the combo box items.
                string channel = catalogChannel.SelectedIndex == 1 ? "testing" : "stable";
                // The awaited call resumes on the UI thread through the WinForms synchronization
                // context, so the grid updates below can touch controls directly.
                onlinePackages = await OnlineCatalogService.GetCatalogAsync(channel);
                // Installed packages, keyed by package ID, are read from the game folder currently
                // shown on the online tab.
                Dictionary<string, InstalledOnlinePackage> installed =
                    OnlinePackageInstaller.LoadInstalled(onlineGamePath.Text.Trim());
                catalogGrid.Rows.Clear();
                foreach (OnlinePackage package in onlinePackages)
                {
                    InstalledOnlinePackage current;
                    // A null package ID is looked up as an empty string. Any version mismatch,
                    // older or newer, shows UPDATE, and the comparison ignores case.
                    string state = installed.TryGetValue(package.Id ?? "", out current)
                        ? (string.Equals(current.Version, package.Version, StringComparison.OrdinalIgnoreCase) ? "INSTALLED" : "UPDATE")
                        : "AVAILABLE";
                    // DFF plus TXD bytes, shown in binary megabytes. For example, 2,097,152 +
                    // 1,048,576 = 3,145,728 bytes, which divided by 1,048,576 shows as "3.0 MB".
                    double megabytes = (package.DffSize + package.TxdSize) / 1048576.0;
                    int row = catalogGrid.Rows.Add(
                        state,
                        (package.Type ?? "").ToUpperInvariant(),
                        package.Name,
                        package.TargetName + " / " + package.TargetId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "v" + package.Version,
                        string.IsNullOrEmpty(package.Author) ? "—" : package.Author,
                        megabytes.ToString("0.0 MB", System.Globalization.CultureInfo.InvariantCulture));
                    // Installs read the package back from the row tag, so the grid row and the
                    // installed package can never disagree.
                    catalogGrid.Rows[row].Tag = package;
                    if (state == "INSTALLED") catalogGrid.Rows[row].DefaultCellStyle.ForeColor = Color.FromArgb(105, 211, 145);
                    else if (state == "UPDATE") catalogGrid.Rows[row].DefaultCellStyle.ForeColor = Color.FromArgb(255, 194, 93);
                }
                // Two messages: an empty channel keeps the muted colour, while a non-empty one is
                // shown in the success colour.
                catalogStatus.Text = onlinePackages.Count == 0
                    ? "No packages are published in the " + channel + " channel yet."
                    : onlinePackages.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " approved package(s) synchronized from the " + channel + " channel.";
                catalogStatus.ForeColor = onlinePackages.Count == 0 ? Muted : Color.FromArgb(105, 211, 145);
                stateLabel.Text = "CATALOG SYNCHRONIZED"; stateLabel.ForeColor = Color.FromArgb(105, 211, 145);
                output.Text = "ONLINE CATALOG\n\n" + catalogStatus.Text +
                    "\n\nSelect a vehicle or skin to install. Files are downloaded over HTTPS, checked against their SHA-256 fingerprints, and installed only after a timestamped custom.img backup is created.";
                // Preselects the first row. Install still stays disabled until the finally block,
                // because the refresh button is off at this point.
                if (catalogGrid.Rows.Count > 0) catalogGrid.Rows[0].Selected = true;
            }
            catch (Exception ex)
            {
                catalogStatus.Text = "Could not synchronize: " + ex.Message;
                catalogStatus.ForeColor = Color.FromArgb(255, 116, 128);
                stateLabel.Text = "CATALOG OFFLINE"; stateLabel.ForeColor = Color.FromArgb(255, 116, 128);
                output.Text = "ONLINE CATALOG ERROR\n\n" + ex.Message +
                    "\n\nCheck your internet connection and try again. Local object and floor tools remain available.";
            }
            finally
            {
                catalogRefreshButton.Enabled = true;
                // Runs on success and failure alike, restoring install according to the current
                // selection.
                catalogInstallButton.Enabled = catalogGrid.SelectedRows.Count == 1;
            }
        }

        private async System.Threading.Tasks.Task InstallSelectedOnlinePackageAsync()
        {
            // Does nothing unless exactly one row with a package tag is selected. This is the same
            // rule the button and double-click already apply.
            if (catalogGrid.SelectedRows.Count != 1) return;
            OnlinePackage package = catalogGrid.SelectedRows[0].Tag as OnlinePackage;
            if (package == null) return;
            string targetGame = onlineGamePath.Text.Trim();
            // Requires both a folder that passes LooksLikeGameDirectory and an existing custom.img
            // under SAMP, since the package replaces entries there.
            if (!ImporterService.LooksLikeGameDirectory(targetGame) || !File.Exists(Path.Combine(targetGame, "SAMP", "custom.img")))
            {
                MessageBox.Show(this, "Choose a GTA folder containing gta_sa.exe and SAMP\\custom.img first.", "GTA folder required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Dictionary<string, InstalledOnlinePackage> installed = OnlinePackageInstaller.LoadInstalled(targetGame);
            InstalledOnlinePackage current;
            // Installed state is re-read from disk rather than taken from the grid, which may be
            // stale since the last sync.
            bool alreadyCurrent = installed.TryGetValue(package.Id ?? "", out current) && string.Equals(current.Version, package.Version, StringComparison.OrdinalIgnoreCase);
            // Same version means Reinstall. A found entry with another version leaves current
            // non-null and means Update. No entry means Install.
            string action = alreadyCurrent ? "Reinstall" : (current != null ? "Update" : "Install");
            DialogResult answer = MessageBox.Show(this,
                action + " " + package.Name + " v" + package.Version + "?\r\n\r\nThis replaces " + package.TargetName + ".dff/.txd (model ID " + package.TargetId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ") in SAMP\\custom.img.\r\nA timestamped backup is created first.",
                action + " online package", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (answer != DialogResult.OK) return;

            // Disables both buttons for the duration. The finally block restores them whether or
            // not the install succeeds.
            catalogRefreshButton.Enabled = false; catalogInstallButton.Enabled = false;
            catalogStatus.Text = "Downloading and verifying " + package.Name + "...";
            Cursor = Cursors.WaitCursor;
            try
            {
                // Both downloads start before either is awaited, so they run at the same time.
                // WhenAll throws if either fails, which skips the install entirely.
                var dffTask = OnlineCatalogService.DownloadAssetAsync(package.DffUrl);
                var txdTask = OnlineCatalogService.DownloadAssetAsync(package.TxdUrl);
                await System.Threading.Tasks.Task.WhenAll(dffTask, txdTask);
                // Reading Result here does not block, because WhenAll has already completed both
                // tasks.
                byte[] dff = dffTask.Result;
                byte[] txd = txdTask.Result;
                // The installer runs as a separate task with the downloaded bytes, and its
                // returned backup location is awaited back on the UI thread.
                string backup = await System.Threading.Tasks.Task.Factory.StartNew(
                    () => OnlinePackageInstaller.Install(targetGame, package, dff, txd));
                stateLabel.Text = "ONLINE PACKAGE INSTALLED"; stateLabel.ForeColor = Color.FromArgb(105, 211, 145);
                catalogStatus.Text = package.Name + " v" + package.Version + " is installed and verified.";
                catalogStatus.ForeColor = Color.FromArgb(105, 211, 145);
                output.Text = "SUCCESS\n\nInstalled " + package.Name + " v" + package.Version +
                    "\nTarget: " + package.TargetName + " (ID " + package.TargetId.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ")\nChannel: " + package.Channel + "\n\nSHA-256 checks passed for both files.\nBackup:\n" + backup;
                MessageBox.Show(this, package.Name + " v" + package.Version + " was installed successfully.\r\n\r\nKeep the backup until you have tested it in-game.", "Package installed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Resyncs so the row's status column reflects the new install. That refresh
                // manages the buttons itself, and this method's finally runs after it.
                await RefreshOnlineCatalogAsync();
            }
            catch (Exception ex)
            {
                stateLabel.Text = "ONLINE INSTALL FAILED"; stateLabel.ForeColor = Color.FromArgb(255, 116, 128);
                catalogStatus.Text = "Installation failed: " + ex.Message;
                catalogStatus.ForeColor = Color.FromArgb(255, 116, 128);
                output.Text = "ONLINE INSTALL ERROR\n\n" + ex.Message +
                    "\n\nNo unverified file was installed. Any partially changed custom.img was rolled back when possible.";
                MessageBox.Show(this, ex.Message, "Online installation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
                catalogRefreshButton.Enabled = true;
                catalogInstallButton.Enabled = catalogGrid.SelectedRows.Count == 1;
            }
        }

        /// <summary>
        /// Snapshot of the single-object inputs. The model name is trimmed and lowercased. Decimal
        /// spin values become doubles, and the ID and interior become ints.
        /// </summary>
        private ImportSettings ReadSettings()
        {
            return new ImportSettings
            {
                GamePath = gamePath.Text.Trim(),
                DffPath = dffPath.Text.Trim(),
                TxdPath = txdPath.Text.Trim(),
                ColPath = colPath.Text.Trim(),
                ModelName = modelName.Text.Trim().ToLowerInvariant(),
                ModelId = (int)modelId.Value,
                X = (double)x.Value,
                Y = (double)y.Value,
                Z = (double)z.Value,
                RotX = (double)rx.Value,
                RotY = (double)ry.Value,
                RotZ = (double)rz.Value,
                DrawDistance = (double)distance.Value,
                Interior = (int)interior.Value,
                AddStaticPlacement = staticPlacement.Checked
            };
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy effect. Any other data keeps the default None, so
            // OnDragDrop is not raised for it.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            // A drop can mix folders and files. A later item of the same type overwrites an
            // earlier one.
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            foreach (string path in files)
            {
                if (Directory.Exists(path))
                {
                    // A game folder goes to both path boxes. Any other folder is treated as an
                    // asset folder.
                    if (ImporterService.LooksLikeGameDirectory(path)) { gamePath.Text = path; onlineGamePath.Text = path; }
                    else LoadAssetsFromFolder(path);
                    continue;
                }
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // Matched by lowercased extension. A DFF also resets the model name from its file
                // name; other extensions are ignored.
                if (ext == ".dff") { dffPath.Text = path; modelName.Text = ImporterService.NormalizeName(Path.GetFileNameWithoutExtension(path)); }
                else if (ext == ".txd") txdPath.Text = path;
                else if (ext == ".col") colPath.Text = path;
            }
            // Always runs a quiet analysis after the drop, even if nothing matched, so the log
            // reflects the current fields.
            Analyze(true);
        }

        private void LoadAssetsFromFolder(string folder)
        {
            // Takes the first match of each type in the order Directory.GetFiles returns,
            // searching only the top level. This differs from ApplyDefaults, which requires
            // exactly one match.
            string[] values = Directory.GetFiles(folder, "*.dff");
            if (values.Length > 0) { dffPath.Text = values[0]; modelName.Text = ImporterService.NormalizeName(Path.GetFileNameWithoutExtension(values[0])); }
            values = Directory.GetFiles(folder, "*.txd"); if (values.Length > 0) txdPath.Text = values[0];
            values = Directory.GetFiles(folder, "*.col"); if (values.Length > 0) colPath.Text = values[0];
        }

        private void AddPathRow(TableLayoutPanel grid, ref int row, string label, TextBox box, bool folder, string hint)
        {
            // Adds a labelled path box with a BROWSE button. folder chooses between a folder
            // dialog and a file dialog.
            Button browse = MakeButton("BROWSE", false);
            browse.Width = 72; browse.Height = 30;
            browse.Click += delegate
            {
                if (folder)
                {
                    // The row's hint doubles as the dialog description. Cancelling leaves the box
                    // unchanged.
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog()) { dialog.Description = hint; if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath; }
                }
                else
                {
                    // The filter is built from the extension currently in the box. For
                    // "C:\a\b.dff" it becomes "DFF file|*.dff|All files|*.*", so filling the box
                    // first narrows the dialog to that type.
                    using (OpenFileDialog dialog = new OpenFileDialog()) { dialog.Filter = Path.GetExtension(box.Text).TrimStart('.').ToUpperInvariant() + " file|*" + Path.GetExtension(box.Text) + "|All files|*.*"; if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.FileName; }
                }
            };
            AddRow(grid, ref row, label, box, browse, hint);
        }

        private static void AddControlRow(TableLayoutPanel grid, ref int row, string label, Control control, string hint)
        {
            // A row with no right-hand button. AddRow then spans the control across columns 1 and
            // 2.
            AddRow(grid, ref row, label, control, null, hint);
        }

        private static void AddRow(TableLayoutPanel grid, ref int row, string label, Control control, Control right, string hint)
        {
            // Each call adds one auto-sized row style. The control goes in column 1, an optional
            // extra control in column 2, and the label in column 0.
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label text = new Label { Text = label, AutoSize = true, ForeColor = Color.White, Margin = new Padding(0, 9, 8, 0) };
            // A separate ToolTip per row shows the hint over both the label and the control.
            ToolTip tip = new ToolTip(); tip.SetToolTip(text, hint); tip.SetToolTip(control, hint);
            control.Dock = DockStyle.Top;
            control.Margin = new Padding(0, 4, 8, 5);
            grid.Controls.Add(text, 0, row);
            grid.Controls.Add(control, 1, row);
            if (right != null) { right.Margin = new Padding(0, 4, 0, 5); grid.Controls.Add(right, 2, row); }
            else grid.SetColumnSpan(control, 2);
            // Advances the caller's row cursor so the next row lands below this one.
            row++;
        }

        private static void AddSection(TableLayoutPanel grid, ref int row, string text)
        {
            // Section headings get a fixed 42-pixel row and span all three columns, then advance
            // the cursor like AddRow.
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            Label label = new Label { Text = text, Dock = DockStyle.Bottom, Height = 32, ForeColor = Accent, Font = new Font("Segoe UI Semibold", 9), Padding = new Padding(0, 8, 0, 0) };
            grid.Controls.Add(label, 0, row);
            grid.SetColumnSpan(label, 3);
            row++;
        }

        private static FlowLayoutPanel NewFlow()
        {
            // No wrapping, so a group of small fields such as X/Y/Z stays on one line and the
            // panel auto-sizes to fit.
            return new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = Padding.Empty
            };
        }

        private static void AddMini(FlowLayoutPanel panel, string label, NumericUpDown number)
        {
            Label text = new Label { Text = label, AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 8, 5, 0) };
            // Chooses the width by label text: the "Interior" box is narrower, and every other
            // small field is 92 pixels wide.
            number.Width = label == "Interior" ? 58 : 92;
            number.Margin = new Padding(0, 2, 10, 2);
            panel.Controls.Add(text);
            panel.Controls.Add(number);
        }

        private static TextBox NewTextBox()
        {
            // Shared style for every path and name box.
            return new TextBox { BackColor = Field, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Height = 28 };
        }

        private static NumericUpDown NewNumber(decimal min, decimal max, decimal value, int decimals)
        {
            // Initializers run in written order, so Minimum and Maximum are set before Value. A
            // default such as 15065 would be out of range against the control's default maximum if
            // Value came first.
            return new NumericUpDown { Minimum = min, Maximum = max, Value = value, DecimalPlaces = decimals, ThousandsSeparator = false, BackColor = Field, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Width = 100 };
        }

        private static Button MakeButton(string text, bool primary)
        {
            // Styles a new button. StyleButton's fixed size applies until the caller sets Location
            // or Width.
            Button button = new Button { Text = text };
            StyleButton(button, primary);
            return button;
        }

        /// <summary>
        /// Styles a button in place. Primary buttons get the accent fill and no border; others get
        /// a field fill with a thin grey border. It resets Width to 116, so callers set any custom
        /// width after calling it.
        /// </summary>
        private static void StyleButton(Button b, bool primary)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            b.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(77, 89, 108);
            b.BackColor = primary ? Accent : Field;
            b.ForeColor = Color.White;
            b.Font = new Font("Segoe UI Semibold", 9);
            b.Width = 116; b.Height = 34;
            b.Cursor = Cursors.Hand;
        }
    }
}
