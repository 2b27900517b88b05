/*
 * Implements a Windows Forms editor for a product and group CSV table. A Csv object holds the
 * parsed rows, and every change is kept as an overlay in the edits dictionary keyed by Field, so
 * Value returns the edited text or else the parsed one. RefreshGrid rebuilds the grid from
 * csv.Rows and that overlay: each grid row's Tag points at its record list, and two extra columns
 * hold the computed group name and a delete mark. Grid events turn cell changes into overlay
 * entries plus undo closures, and deletions only add records to csv.Deleted, so csv.Rows is never
 * rewritten and Export builds the saved bytes. Main either starts the form or, with --test, runs
 * self-checks that exit with a distinct code on the first failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Main window; all editing state lives in the instance fields below and is reset for each file by
/// LoadCsv.
/// </summary>
internal class Editor : Form
{
    /// <summary>
    /// Null until a file loads successfully; almost every handler and action returns early while it
    /// is null.
    /// </summary>
    private Csv csv;
    /// <summary>
    /// Overlay of user changes keyed by Field reference; handlers remove the entry when a field is
    /// set back to its original text, so Value then falls back to the parsed value.
    /// </summary>
    private readonly Dictionary<Field, string> edits = new Dictionary<Field, string>();
    private readonly DataGridView grid = new DataGridView();
    private readonly ContextMenuStrip colorMenu = new ContextMenuStrip();
    private readonly ContextMenuStrip parentMenu = new ContextMenuStrip();
    private readonly TextBox search = new TextBox();
    private readonly ComboBox sort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 174, AccessibleName = "Zoradiť podľa" };
    private readonly Label status = new Label();
    /// <summary>
    /// Enabled by LoadCsv once a file is open, and never disabled again.
    /// </summary>
    private readonly Button save = new Button { Text = "Uložiť kópiu CSV", AutoSize = true, Enabled = false };
    private readonly Button addProduct = new Button { Text = "Pridať tovar", AutoSize = true, Enabled = false };
    private readonly Button addGroup = new Button { Text = "Pridať skupinu", AutoSize = true, Enabled = false };
    /// <summary>
    /// Each step is a closure that restores the state from before one action; steps touch only
    /// edits, csv.Rows or csv.Deleted, and UndoLast rebuilds the grid afterwards.
    /// </summary>
    private readonly Stack<Action> undoSteps = new Stack<Action>();
    private readonly Button undo = new Button { Text = "Späť", AutoSize = true, Enabled = false };
    /// <summary>
    /// Records ticked in the mark column, stored as the record lists themselves; List&lt;T&gt;
    /// compares by reference, so each entry identifies one record object.
    /// </summary>
    private readonly HashSet<List<Field>> marked = new HashSet<List<Field>>();
    private readonly Button deleteMarked = new Button { Text = "Zmazať označené", AutoSize = true, Enabled = false };
    /// <summary>
    /// Keys returned by csv.Duplicates for the code and item_id columns; RefreshDuplicates
    /// recomputes them, and CellFormatting and Status read them.
    /// </summary>
    private HashSet<string> duplicateCodes = new HashSet<string>();
    private HashSet<string> duplicateIds = new HashSet<string>();
    private readonly Button recolorMarked = new Button { Text = "Zmeniť farbu označených", AutoSize = true, Enabled = false };
    /// <summary>
    /// Set while the grid is being rebuilt, so the CellValueChanged and CellValidating handlers
    /// ignore the grid's own writes instead of recording them as edits.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Set by any recorded change or undo, cleared by loading or by a successful save;
    /// ConfirmDiscard asks the user only when it is set.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Direction of the active sort option; changing the sort combo box resets it to ascending.
    /// </summary>
    private bool descending;

    [STAThread]
    private static void Main(string[] args)
    {
        // With exactly three arguments and --test first, runs self-checks instead of the UI:
        // args[1] is an input CSV, args[2] is a scratch output path, and every failed check ends
        // the process with its own exit code.
        if (args.Length == 3 && args[0] == "--test")
        {
            // Copy names: a plain name gets _upravene, a taken name gets the next number, and
            // stacked suffixes collapse onto the bare stem with the last number plus one, so 3
            // becomes 4.
            if (NextCopyName("tovar.csv", _ => false) != "tovar_upravene.csv") Environment.Exit(10);
            if (NextCopyName("tovar.csv", x => x == "tovar_upravene.csv") != "tovar_upravene_2.csv") Environment.Exit(10);
            if (NextCopyName("tovar_upravene.csv", x => x == "tovar_upravene_2.csv") != "tovar_upravene_3.csv") Environment.Exit(10);
            if (NextCopyName("tovar_upravene_upravene_3.csv", _ => false) != "tovar_upravene_4.csv") Environment.Exit(10);
            // Pixel (171,50) lies in the dark bar spanning x 166..180, so its red channel is 33;
            // pixel (270,120) lies in the white rectangle drawn last at x 254..304 and y 103..183.
            using (Bitmap logo = DrawIxletiaLogo())
                if (logo.GetPixel(171, 50).R != 33 || logo.GetPixel(270, 120).R != 255) Environment.Exit(19);
            // The name rule must accept Slovak letters, digits, spaces and the listed punctuation,
            // and must reject @, a tab and a name made only of spaces.
            if (!Csv.IsValidName("Čaj ŕŔ´ (10% €) _-+*/") || Csv.IsValidName("Čaj @") || Csv.IsValidName("Čaj\t") || Csv.IsValidName("   "))
                Environment.Exit(42);
            // The #RRGGBB form and the bare form with an FF alpha must parse to the same blue, and
            // non-hex text must fail.
            if (!TryColor("#2196F3", out Color parsedBlue) || parsedBlue.B != 243 || !TryColor("ff2196f3", out parsedBlue) || parsedBlue.R != 33 || TryColor("#xyzxyz", out parsedBlue))
                Environment.Exit(9);
            using (Editor f = new Editor())
            {
                // Copies the input with the color written as #FF2196F3, so loading also exercises
                // the eight-digit form; the copy is deleted even if loading throws.
                string colorInput = args[2] + ".colors.csv";
                File.WriteAllText(colorInput, File.ReadAllText(args[1]).Replace("#2196F3", "#FF2196F3"));
                try { f.LoadCsv(colorInput); } finally { File.Delete(colorInput); }
                int colorIndex = f.csv.ColorIndex;
                // Expects Slovak captions for the color and parent_id columns, while the header
                // record in csv.Rows[0] keeps its raw text.
                if (f.grid.Columns[colorIndex].HeaderText != "Farba" || f.grid.Columns[f.csv.ParentId].HeaderText != "ID skupiny" || f.csv.Rows[0][colorIndex].Value.Trim() != "color")
                    Environment.Exit(34);
                DataGridViewCell styledColor = f.grid.Rows[0].Cells[colorIndex];
                // The color column must be shown after parent_id, and the color cell of row 0 must
                // carry the parsed blue as its style.
                if (f.grid.Columns[colorIndex].DisplayIndex <= f.grid.Columns[f.csv.ParentId].DisplayIndex ||
                    styledColor.Style.BackColor.ToArgb() != Color.FromArgb(33, 150, 243).ToArgb())
                    Environment.Exit(11);
                // Shows the form far off screen so the grid gets real handles and layout and can
                // be rendered to a bitmap.
                f.Width = 1350;
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(-3000, 0);
                f.Show();
                Application.DoEvents();
                f.PerformLayout();
                f.grid.CreateControl();
                // Renders the grid and samples a point inside the first color cell, which the
                // CellPainting handler fills with the swatch color.
                using (Bitmap rendered = new Bitmap(f.grid.Width, f.grid.Height))
                {
                    f.grid.DrawToBitmap(rendered, f.grid.ClientRectangle);
                    Rectangle bounds = f.grid.GetCellDisplayRectangle(colorIndex, 0, true);
                    if (bounds.Width < 10 || rendered.GetPixel(bounds.Left + 5, bounds.Top + 5).ToArgb() != Color.FromArgb(33, 150, 243).ToArgb())
                        Environment.Exit(13);
                }
                // ApplyColor trims input and writes it in uppercase as #RRGGBB, and it refuses
                // text that is not a color; the style check after it shows that CellValueChanged
                // restyled the row.
                if (!ApplyColor(styledColor, " #ffc107 ") || Convert.ToString(styledColor.Value) != "#FFC107" ||
                    ApplyColor(styledColor, "bez farby"))
                    Environment.Exit(14);
                if (styledColor.Style.BackColor.ToArgb() != Color.FromArgb(255, 193, 7).ToArgb())
                    Environment.Exit(12);
                // Undo drops the overlay entry, so the cell again shows the file's original
                // eight-digit text rather than a normalized one.
                f.UndoLast();
                if (Convert.ToString(f.grid.Rows[0].Cells[colorIndex].Value) != "#FF2196F3")
                    Environment.Exit(15);
                // The type column stays a plain text column that holds the raw type code.
                if (!(f.grid.Columns[f.csv.Type] is DataGridViewTextBoxColumn) || Convert.ToString(f.grid.Rows[0].Cells[f.csv.Type].Value) != "2") Environment.Exit(16);
                DataGridViewRow groupedRow = f.grid.Rows[2];
                DataGridViewCell parentCell = groupedRow.Cells[f.csv.ParentId];
                // For an item row the parent menu holds Bez skupiny, a separator and the two
                // groups sorted by name, so index 2 is the group whose name sorts first.
                f.PopulateParentMenu(parentCell);
                ToolStripItemCollection parentChoices = f.parentMenu.Items;
                if (parentChoices.Count != 4) Environment.Exit(20);
                // Choosing a group writes its id into parent_id, and CellValueChanged refreshes
                // the computed group name column at index Rows[0].Count.
                parentChoices[2].PerformClick();
                if (Convert.ToString(parentCell.Value) != "2" || Convert.ToString(groupedRow.Cells[f.csv.Rows[0].Count].Value) != "Alko")
                    Environment.Exit(21);
                // Index 0 clears the parent; building the menu again must still give four items,
                // which shows the old items are removed rather than appended.
                parentChoices[0].PerformClick();
                if (Convert.ToString(parentCell.Value) != "")
                    Environment.Exit(22);
                f.PopulateParentMenu(parentCell);
                if (f.parentMenu.Items.Count != 4) Environment.Exit(23);
                // Gives two rows the same code and the item ids 09 and 9; after writing and
                // reloading, both pairs must be reported, and the two ids must share the key 9.
                Dictionary<Field, string> duplicateChanges = new Dictionary<Field, string>
                {
                    [f.csv.Rows[3][f.csv.Code]] = "DUP",
                    [f.csv.Rows[4][f.csv.Code]] = "DUP",
                    [f.csv.Rows[3][f.csv.ItemId]] = "09",
                    [f.csv.Rows[4][f.csv.ItemId]] = "9"
                };
                string duplicatePath = args[2] + ".duplicates.csv";
                File.WriteAllBytes(duplicatePath, f.csv.Export(duplicateChanges));
                try
                {
                    using (Editor duplicateEditor = new Editor())
                    {
                        duplicateEditor.StartPosition = FormStartPosition.Manual;
                        duplicateEditor.Location = new Point(-3000, 0);
                        duplicateEditor.Show();
                        duplicateEditor.LoadCsv(duplicatePath);
                        Application.DoEvents();
                        if (!duplicateEditor.duplicateCodes.Contains("DUP") || !duplicateEditor.duplicateIds.SetEquals(new[] { "9" }))
                            Environment.Exit(37);
                        // Starts an edit in the name cell and types into the editing control,
                        // checking the highlight that ValidateEditorText sets on each text change.
                        duplicateEditor.grid.CurrentCell = duplicateEditor.grid.Rows[2].Cells[duplicateEditor.csv.Name];
                        if (!duplicateEditor.grid.BeginEdit(true)) Environment.Exit(43);
                        DataGridViewTextBoxEditingControl nameEditor = (DataGridViewTextBoxEditingControl)duplicateEditor.grid.EditingControl;
                        nameEditor.Text = "Čaj @";
                        if (nameEditor.BackColor != Color.MistyRose) Environment.Exit(44);
                        nameEditor.Text = "Čaj";
                        if (nameEditor.BackColor != SystemColors.Window) Environment.Exit(45);
                        duplicateEditor.grid.CancelEdit();
                        // In the code cell the highlight must follow the latest text: DUP collides
                        // with another row and UNIQUE does not.
                        duplicateEditor.grid.CurrentCell = duplicateEditor.grid.Rows[2].Cells[duplicateEditor.csv.Code];
                        if (!duplicateEditor.grid.BeginEdit(true)) Environment.Exit(46);
                        DataGridViewTextBoxEditingControl codeEditor = (DataGridViewTextBoxEditingControl)duplicateEditor.grid.EditingControl;
                        codeEditor.Text = "DUPX";
                        codeEditor.Text = "DUP";
                        if (codeEditor.BackColor != Color.MistyRose) Environment.Exit(47);
                        codeEditor.Text = "UNIQUE";
                        if (codeEditor.BackColor != SystemColors.Window) Environment.Exit(48);
                        duplicateEditor.grid.CancelEdit();
                        // Assigning cell values directly goes through CellValueChanged, which
                        // recomputes both duplicate sets.
                        duplicateEditor.grid.Rows[2].Cells[duplicateEditor.csv.ItemId].Value = "10";
                        duplicateEditor.grid.Rows[2].Cells[duplicateEditor.csv.Code].Value = "UNIQUE";
                        if (duplicateEditor.duplicateIds.Count != 0 || duplicateEditor.duplicateCodes.Count != 0)
                            Environment.Exit(38);
                    }
                }
                finally { File.Delete(duplicatePath); }
                // Sorting reorders only the grid: sorting by name puts Alko first, sorting by item
                // id shows 0 first, and csv.Rows keeps its file order.
                f.sort.SelectedIndex = 1;
                if (Convert.ToString(f.grid.Rows[0].Cells[f.csv.Name].Value) != "Alko") Environment.Exit(24);
                f.sort.SelectedIndex = 3;
                // "0" < "10" < "2" in Slovak text order, while item_id is truly numeric.
                if (Convert.ToString(f.grid.Rows[0].Cells[f.csv.ItemId].Value) != "0" ||
                    CompareItemNumbers("2", "10") >= 0 ||
                    f.csv.Rows[1][f.csv.Name].Value != "Nápoje") Environment.Exit(25);
                // Sorts the computed group name column through SortByHeader, which selects option
                // 4; a second call on the same column switches to descending.
                int parentColumn = f.csv.Rows[0].Count;
                f.SortByHeader(parentColumn);
                if (f.sort.SelectedIndex != 4 || Convert.ToString(f.grid.Rows[f.grid.Rows.Count - 1].Cells[parentColumn].Value) != "Nápoje")
                    Environment.Exit(26);
                f.SortByHeader(parentColumn);
                if (Convert.ToString(f.grid.Rows[0].Cells[parentColumn].Value) != "Nápoje" ||
                    f.grid.Columns[parentColumn].HeaderCell.SortGlyphDirection != SortOrder.Descending)
                    Environment.Exit(27);
                f.sort.SelectedIndex = 0;

                // Recoloring two marked rows writes #010203 into both color fields and clears
                // every mark, and one undo restores both fields.
                List<Field> firstMarked = f.csv.Rows[3];
                List<Field> secondMarked = f.csv.Rows[4];
                f.marked.Add(firstMarked);
                f.marked.Add(secondMarked);
                f.RecolorMarked(Color.FromArgb(1, 2, 3));
                if (f.marked.Count != 0 || f.recolorMarked.Enabled || Equals(f.grid.Rows[2].Cells[f.csv.Rows[0].Count + 1].Value, true))
                    Environment.Exit(41);
                if (f.Value(firstMarked[colorIndex]) != "#010203" || f.Value(secondMarked[colorIndex]) != "#010203")
                    Environment.Exit(39);
                f.UndoLast();
                if (f.Value(firstMarked[colorIndex]) != firstMarked[colorIndex].Value ||
                    f.Value(secondMarked[colorIndex]) != secondMarked[colorIndex].Value)
                    Environment.Exit(40);

                // Ticking a mark cell adds its record to marked. After deletion the grid has one
                // row fewer, while the export holds the header plus the remaining rows, so it has
                // as many rows as the grid had before.
                f.marked.Clear();
                f.RefreshGrid();
                int originalRows = f.grid.Rows.Count;
                f.grid.Rows[2].Cells[f.csv.Rows[0].Count + 1].Value = true;
                f.DeleteMarked();
                File.WriteAllBytes(args[2], f.csv.Export(f.edits));
                if (f.grid.Rows.Count != originalRows - 1 || new Csv(args[2]).Rows.Count != originalRows) Environment.Exit(28);
                f.UndoLast();
                if (f.grid.Rows.Count != originalRows) Environment.Exit(29);

                int originalLogicalRows = f.csv.Rows.Count;
                // Rows 1 and 2 must not be markable, while a new empty group must be. Undoing its
                // deletion and then its addition restores the row count one step at a time.
                if (f.CanMark(f.csv.Rows[1]) || f.CanMark(f.csv.Rows[2])) Environment.Exit(30);
                f.AddRow(true);
                List<Field> addedGroup = f.csv.Rows[f.csv.Rows.Count - 1];
                if (!f.CanMark(addedGroup)) Environment.Exit(31);
                f.marked.Add(addedGroup);
                f.DeleteMarked();
                if (!f.csv.Deleted.Contains(addedGroup) || f.csv.GroupNames(f.Value).ContainsKey(f.Value(addedGroup[f.csv.ItemId])))
                    Environment.Exit(32);
                f.UndoLast();
                if (f.csv.Deleted.Contains(addedGroup)) Environment.Exit(33);
                if (f.csv.Rows.Count != originalLogicalRows + 1) Environment.Exit(17);
                f.UndoLast();
                if (f.csv.Rows.Count != originalLogicalRows) Environment.Exit(18);
            }
            // Prices with a decimal comma, written in quotes or split across two unquoted fields,
            // must read as 12.50 and 7.25. They must be written back with a point, and codes must
            // keep their leading zeros.
            string pricePath = args[2] + ".prices.csv";
            try
            {
                File.WriteAllText(pricePath, "name,price,code\r\nTest,\"12,50\",001\r\nDruhý,7,25,002\r\n");
                Csv prices = new Csv(pricePath);
                if (prices.Rows[1][prices.Price].Value != "12.50" || prices.Rows[2][prices.Price].Value != "7.25") Environment.Exit(35);
                File.WriteAllBytes(pricePath, prices.Export(new Dictionary<Field, string>()));
                Csv reread = new Csv(pricePath);
                if (reread.Rows[1][reread.Price].Value != "12.50" || reread.Rows[1][reread.Price].ImportedValue != null ||
                    reread.Rows[1][reread.Code].Value != "001" || reread.Rows[2][reread.Code].Value != "002" ||
                    reread.Rows[2][reread.Price].Value != "7.25" ||
                    !File.ReadAllText(pricePath).Contains("Test,12.50,001\r\nDruhý,7.25,002"))
                    Environment.Exit(36);
            }
            finally { File.Delete(pricePath); }
            // The embedded sample must load 20 data rows, with Nápoje as the first and Rum as the
            // last.
            using (Editor sampleEditor = new Editor())
            {
                sampleEditor.LoadSample();
                if (sampleEditor.csv == null || sampleEditor.grid.Rows.Count != 20 ||
                    sampleEditor.csv.Rows[1][sampleEditor.csv.Name].Value != "Nápoje" ||
                    sampleEditor.csv.Rows[20][sampleEditor.csv.Name].Value != "Rum")
                    Environment.Exit(49);
            }
            // Checks group lookup on the raw file: row 2 belongs to group 1, row 3 to no group,
            // and the last row to group 2.
            Csv source = new Csv(args[1]);
            Dictionary<string, string> groups = source.GroupNames(f => f.Value);
            if (source.ParentName(source.Rows[2], groups, f => f.Value) != groups["1"] ||
                source.ParentName(source.Rows[3], groups, f => f.Value) != "" ||
                source.ParentName(source.Rows[source.Rows.Count - 1], groups, f => f.Value) != groups["2"])
                Environment.Exit(3);

            // Builds changes with quotes and commas, a new group and a new item, and checks the
            // rules on the overlay: codes match after trimming, 00123 and 123 are different codes,
            // and an empty or 01 group id is rejected.
            List<Field> first = source.Rows[3];
            Dictionary<Field, string> changes = new Dictionary<Field, string>();
            changes[first[source.Name]] = "Zmrzlina, \"malá\"";
            changes[first[source.Price]] = "12.35";
            List<Field> group = source.AddRow(true, f => f.Value);
            List<Field> added = source.AddRow(false, f => f.Value);
            changes[group[source.Name]] = "Nová, skupina";
            changes[added[source.ParentId]] = group[source.ItemId].Value;
            changes[added[source.Price]] = "1,235";
            changes[added[source.Code]] = "00123";
            changes[group[source.Code]] = " 00123 ";
            Func<Field, string> value = f => changes.ContainsKey(f) ? changes[f] : f.Value;
            if (!source.Duplicates(source.Code, value).Contains("00123")) Environment.Exit(4);
            changes[group[source.Code]] = "123";
            if (source.Duplicates(source.Code, value).Count != 0) Environment.Exit(5);
            if (source.GroupIdError(value) != null) Environment.Exit(6);
            changes[group[source.ItemId]] = "";
            if (source.GroupIdError(value) == null) Environment.Exit(7);
            changes[group[source.ItemId]] = "01";
            if (source.GroupIdError(value) == null) Environment.Exit(8);
            changes.Remove(group[source.ItemId]);
            File.WriteAllBytes(args[2], source.Export(changes));

            // The reread file must keep the row count, round 1,235 to 1.24 and give 0.00 for the
            // first data row's price; then every cell must equal its changed or original text,
            // with prices compared after FormatPrice.
            Csv exported = new Csv(args[2]);
            if (exported.Rows.Count != source.Rows.Count ||
                exported.Rows[exported.Rows.Count - 1][exported.Price].Value != "1.24" ||
                exported.Rows[1][exported.Price].Value != "0.00") Environment.Exit(1);
            for (int rowIndex = 0; rowIndex < source.Rows.Count; rowIndex++)
            {
                for (int cell = 0; cell < source.Rows[rowIndex].Count; cell++)
                {
                    Field originalField = source.Rows[rowIndex][cell];
                    string expected = changes.ContainsKey(originalField) ? changes[originalField] : originalField.Value;
                    if (rowIndex > 0 && cell == source.Price) expected = Csv.FormatPrice(expected);
                    if (exported.Rows[rowIndex][cell].Value != expected) Environment.Exit(2);
                }
            }
            return;
        }

        // Without --test, one argument opens that file and no argument loads the embedded sample,
        // both deferred until the form is shown; any other argument count opens an empty editor.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Editor form = new Editor();
        if (args.Length == 1)
            form.Shown += delegate { form.LoadCsv(args[0]); };
        else if (args.Length == 0)
            form.Shown += delegate { form.LoadSample(); };
        Application.Run(form);
    }

    /// <summary>
    /// Builds the toolbar, grid and footer and wires every event; no file is loaded here.
    /// </summary>
    private Editor()
    {
        Text = "ixletia Kasa – editor tovarov";
        Size = new Size(990, 570);
        MinimumSize = new Size(660, 380);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);

        Button open = new Button { Text = "Otvoriť CSV", AutoSize = true };
        FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(8) };
        Bitmap logo = DrawIxletiaLogo();
        PictureBox brand = new PictureBox
        {
            Image = logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(62, 38),
            BackColor = Color.White,
            Margin = new Padding(0, 0, 14, 0),
            AccessibleName = "ixletia"
        };
        // The logo bitmap is disposed together with the form.
        Disposed += delegate { logo.Dispose(); };
        toolbar.Controls.AddRange(new Control[] { brand, open, save, undo, addProduct, addGroup, deleteMarked, recolorMarked,
            new Label { Text = "Hľadať", AutoSize = true, Margin = new Padding(20, 9, 4, 0) }, search });
        search.Width = 155;
        // The order of these entries matters: SortColumn maps indices 1 to 4 to name, code, item
        // id and group name.
        sort.Items.AddRange(new object[] { "Pôvodné poradie", "Podľa názvu", "Podľa kódu", "Podľa ID položky", "Podľa názvu skupiny" });
        sort.SelectedIndex = 0;
        toolbar.Controls.Add(sort);
        // Choosing any sort option starts again in ascending order.
        sort.SelectedIndexChanged += delegate { descending = false; RefreshGrid(); };
        grid.ColumnHeaderMouseClick += delegate(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) SortByHeader(e.ColumnIndex);
        };
        search.AccessibleName = "Hľadať podľa názvu alebo kódu";
        grid.Dock = DockStyle.Fill;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.BackgroundColor = Color.White;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.RowHeadersVisible = false;
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        status.Dock = DockStyle.Fill;
        status.Padding = new Padding(10, 5, 0, 5);
        status.AutoSize = true;
        status.Text = "Otvorte CSV export tovarov z ixletia Kasa.";

        // Three rows: the auto-sized toolbar, the grid taking all remaining height, and the footer
        // with the type legend, the status text and the version label.
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3 };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Label type = new Label { Text = "Typ: 1 – položka, 2 – skupina", AutoSize = true, Padding = new Padding(8, 5, 10, 5) };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.Controls.Add(new Label { Text = "verzia ixletia v1.00", AutoSize = true, Padding = new Padding(8, 5, 10, 5) }, 2, 0);
        footer.Controls.Add(status, 1, 0);
        footer.Controls.Add(type, 0, 0);
        layout.Controls.Add(toolbar, 0, 0);
        layout.Controls.Add(grid, 0, 1);
        layout.Controls.Add(footer, 0, 2);
        Controls.Add(layout);

        open.Click += delegate
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv" })
                if (dialog.ShowDialog(this) == DialogResult.OK) LoadCsv(dialog.FileName);
        };
        save.Click += delegate { SaveCsv(); };
        undo.Click += delegate { UndoLast(); };
        recolorMarked.Click += delegate
        {
            // Ends any pending edit first; a rejected edit, a missing color column or an empty
            // mark set leaves the dialog closed.
            if (csv == null || csv.ColorIndex < 0 || !grid.EndEdit() || marked.Count == 0) return;
            using (ColorDialog dialog = new ColorDialog { FullOpen = true })
                if (dialog.ShowDialog(this) == DialogResult.OK) RecolorMarked(dialog.Color);
        };
        deleteMarked.Click += delegate
        {
            if (marked.Count == 0 || !grid.EndEdit()) return;
            // No is the default button, so pressing Enter does not delete.
            if (MessageBox.Show(this, "Zmazať označené riadky (" + marked.Count + ")?", Text, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                DeleteMarked();
        };
        // A check box normally commits only when the cell is left; committing on the dirty event
        // makes CellValueChanged fire as soon as a mark is clicked.
        grid.CurrentCellDirtyStateChanged += delegate
        {
            if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell)
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Handles only the mark column at index Rows[0].Count + 1; the second CellValueChanged
        // handler below covers the CSV columns.
        grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e)
        {
            if (refreshing || csv == null || e.RowIndex < 0 || e.ColumnIndex != csv.Rows[0].Count + 1) return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            List<Field> record = row.Tag as List<Field>;
            // Records that cannot be marked are ignored here; UpdateMarkCell also keeps their
            // check box read-only.
            if (record == null || !CanMark(record)) return;
            if (Equals(row.Cells[e.ColumnIndex].Value, true)) marked.Add(record); else marked.Remove(record);
            deleteMarked.Enabled = marked.Count > 0;
            recolorMarked.Enabled = marked.Count > 0 && csv.ColorIndex >= 0;
        };
        addProduct.Click += delegate { AddRow(false); };
        addGroup.Click += delegate { AddRow(true); };
        search.TextChanged += delegate { RefreshGrid(); };
        // The grid reuses one editing control across cells, so the validator is always unhooked
        // first and hooked again only for the name and code columns, which keeps it from being
        // subscribed twice.
        grid.EditingControlShowing += delegate(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            DataGridViewTextBoxEditingControl editor = e.Control as DataGridViewTextBoxEditingControl;
            if (editor == null) return;
            editor.TextChanged -= ValidateEditorText;
            if (csv == null || grid.CurrentCell == null ||
                (grid.CurrentCell.ColumnIndex != csv.Name && grid.CurrentCell.ColumnIndex != csv.Code))
                return;
            editor.TextChanged += ValidateEditorText;
            ValidateEditorText(editor, EventArgs.Empty);
        };
        // Unhooks the validator too, and restores the normal status line that a validation message
        // may have replaced.
        grid.CellEndEdit += delegate
        {
            if (grid.EditingControl is DataGridViewTextBoxEditingControl previous) previous.TextChanged -= ValidateEditorText;
            if (csv != null) Status();
        };
        // Keeps the cell in edit mode, with a reason in the status bar, when the text would give
        // an invalid name, a code already used by another live row, or a non-blank price that
        // Csv.TryPrice cannot read.
        grid.CellValidating += delegate(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Checks only real edits of CSV columns; the computed and mark columns and the grid's
            // own writes pass.
            if (refreshing || !grid.IsCurrentCellInEditMode || e.RowIndex < 0 || csv == null || e.ColumnIndex >= csv.Rows[0].Count) return;
            string text = Convert.ToString(e.FormattedValue);
            string problem = NameOrCodeError(e.ColumnIndex, grid.Rows[e.RowIndex].Tag as List<Field>, text);
            if (problem != null)
            {
                e.Cancel = true;
                status.Text = problem;
            }
            decimal price;
            if (e.ColumnIndex == csv.Price && !string.IsNullOrWhiteSpace(text) && !Csv.TryPrice(text, out price))
            {
                e.Cancel = true;
                status.Text = "Zadajte číselnú cenu, napríklad 1,25.";
            }
        };
        // Context menu for color cells; Opening cancels it for any other cell and enables Copy
        // only when the cell holds a parseable color.
        ToolStripItem copyColor = colorMenu.Items.Add("Kopírovať farbu");
        copyColor.Click += delegate { UseColorClipboard(false); };
        ToolStripItem pasteColor = colorMenu.Items.Add("Vložiť farbu");
        pasteColor.Click += delegate { UseColorClipboard(true); };
        colorMenu.Opening += delegate(object sender, System.ComponentModel.CancelEventArgs e)
        {
            DataGridViewCell cell = grid.CurrentCell;
            e.Cancel = csv == null || cell == null || cell.ColumnIndex != csv.ColorIndex;
            Color existing;
            // When the menu is cancelled, && stops before TryColor, so a null current cell is
            // never read.
            copyColor.Enabled = !e.Cancel && TryColor(Convert.ToString(cell.Value), out existing);
        };
        grid.CellMouseDown += delegate(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || csv == null || e.RowIndex < 0 || e.ColumnIndex < 0 ||
                e.ColumnIndex != csv.ColorIndex || !grid.EndEdit())
                return;
            // The color menu acts on grid.CurrentCell, so a right click first makes the clicked
            // cell current and then opens the menu at the pointer.
            grid.CurrentCell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            colorMenu.Show(Cursor.Position);
        };
        // The two context menus are not in the Controls tree, so they are disposed with the form
        // here.
        Disposed += delegate { colorMenu.Dispose(); parentMenu.Dispose(); };
        // A left click on parent_id in an item row (type 1) opens a menu of groups below the cell;
        // group rows, and files without a type column, get no menu.
        grid.CellClick += delegate(object sender, DataGridViewCellEventArgs e)
        {
            if (csv == null || csv.Type < 0 || e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex != csv.ParentId || !grid.EndEdit()) return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            List<Field> record = row.Tag as List<Field>;
            if (record == null || Value(record[csv.Type]).Trim() != "1") return;
            DataGridViewCell cell = row.Cells[e.ColumnIndex];
            PopulateParentMenu(cell);
            Rectangle bounds = grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, true);
            // Anchors the menu at the bottom-left corner of the clicked cell, in grid coordinates.
            parentMenu.Show(grid, new Point(bounds.Left, bounds.Bottom));
        };
        // Double-clicking a color cell opens a color dialog set to the current color; the chosen
        // color is stored as #RRGGBB, and the assignment runs CellValueChanged, which records the
        // edit and an undo step.
        grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
        {
            if (csv == null || e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex != csv.ColorIndex) return;
            if (!grid.EndEdit()) return;
            DataGridViewCell cell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            Color existing;
            using (ColorDialog dialog = new ColorDialog { FullOpen = true })
            {
                if (TryColor(Convert.ToString(cell.Value), out existing)) dialog.Color = existing;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Color color = dialog.Color;
                cell.Value = string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
            }
        };
        // Paints a valid color cell as a swatch one pixel inside the border, with black or white
        // text chosen by Contrast; cells in edit mode or with unparseable text get the default
        // painting.
        grid.CellPainting += delegate(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (csv == null || e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex != csv.ColorIndex) return;
            DataGridViewCell cell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            Color color;
            if (cell.IsInEditMode || !TryColor(Convert.ToString(cell.Value), out color)) return;
            Rectangle preview = Rectangle.Inflate(e.CellBounds, -1, -1);
            // Fills only the part inside the clip rectangle, and PreserveGraphicsClipping keeps
            // the text inside it too.
            Rectangle clipped = Rectangle.Intersect(preview, e.ClipBounds);
            e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);
            using (SolidBrush brush = new SolidBrush(color)) e.Graphics.FillRectangle(brush, clipped);
            TextRenderer.DrawText(e.Graphics, Convert.ToString(cell.Value), e.CellStyle.Font, preview,
                Contrast(color), TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping);
            e.Handled = true;
        };
        // Shows invalid names and duplicate codes or ids as dark red on pink; csv.DuplicateKey
        // turns the cell text into the same form as the keys in the duplicate sets.
        grid.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (csv != null && e.RowIndex >= 0 && e.ColumnIndex >= 0 && e.Value != null)
            {
                bool incomplete = e.ColumnIndex == csv.Name && !Csv.IsValidName(Convert.ToString(e.Value));
                HashSet<string> duplicateSet = e.ColumnIndex == csv.Code ? duplicateCodes :
                    e.ColumnIndex == csv.ItemId ? duplicateIds : null;
                if (incomplete || (duplicateSet != null && duplicateSet.Contains(csv.DuplicateKey(e.ColumnIndex, Convert.ToString(e.Value)))))
                {
                    e.CellStyle.SelectionBackColor = e.CellStyle.BackColor = Color.MistyRose;
                    e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor = Color.DarkRed;
                }
            }
            // Prices are always displayed through Csv.FormatPrice, however they were typed.
            if (csv == null || e.RowIndex < 0 || e.ColumnIndex != csv.Price || e.Value == null) return;
            e.Value = Csv.FormatPrice(Convert.ToString(e.Value));
            e.FormattingApplied = true;
        };

        // Records an edit to a CSV column. The new text, with prices normalized, is compared to
        // the field's current effective value, and nothing happens when they match, so refreshes
        // and repeated writes add no undo steps.
        grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e)
        {
            if (refreshing || e.RowIndex < 0 || e.ColumnIndex < 0 || csv == null || e.ColumnIndex >= csv.Rows[0].Count) return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            List<Field> record = row.Tag as List<Field>;
            if (record == null) return;
            Field field = record[e.ColumnIndex];
            string newValue = Convert.ToString(row.Cells[e.ColumnIndex].Value);
            // Prices are trimmed and formatted before the comparison, so typing 1,5 over a stored
            // 1.50 counts as no change when FormatPrice gives the same text.
            if (e.ColumnIndex == csv.Price) newValue = Csv.FormatPrice(newValue.Trim());
            string previous;
            bool hadEdit = edits.TryGetValue(field, out previous);
            if (newValue == (hadEdit ? previous : field.Value)) return;
            // The undo closure captures whether an overlay entry existed and what it held, so undo
            // restores exactly that state, including having no entry at all.
            undoSteps.Push(() => { if (hadEdit) edits[field] = previous; else edits.Remove(field); });
            undo.Enabled = true;
            // Writing back the original text removes the entry, so Value falls back to the parsed
            // field.
            if (newValue == field.Value) edits.Remove(field); else edits[field] = newValue;
            dirty = true;
            // A code or id change can create or clear duplicates in other rows, so both sets are
            // recomputed and the whole grid is repainted.
            if (e.ColumnIndex == csv.Code || e.ColumnIndex == csv.ItemId)
            {
                RefreshDuplicates();
                grid.Invalidate();
            }
            if (e.ColumnIndex == csv.ColorIndex) StyleRow(row, record);
            // Name, id, type or parent changes can rename a group, move an item, or give a group
            // its first child. So marks that no longer apply are dropped, and every shown row's
            // group name, style and mark cell is updated in place without rebuilding the grid.
            if (e.ColumnIndex == csv.Name || e.ColumnIndex == csv.ItemId || e.ColumnIndex == csv.Type || e.ColumnIndex == csv.ParentId)
            {
                marked.RemoveWhere(item => !CanMark(item));
                deleteMarked.Enabled = marked.Count > 0;
                recolorMarked.Enabled = marked.Count > 0 && csv.ColorIndex >= 0;
                Dictionary<string, string> current = csv.GroupNames(Value);
                foreach (DataGridViewRow candidate in grid.Rows)
                {
                    List<Field> candidateRecord = (List<Field>)candidate.Tag;
                    // Written while refreshing is false, but the computed column has an index of
                    // Rows[0].Count and the CSV handlers ignore it, so it is not recorded as an
                    // edit.
                    candidate.Cells[csv.Rows[0].Count].Value = csv.ParentName(candidateRecord, current, Value);
                    StyleRow(candidate, candidateRecord);
                    UpdateMarkCell(candidate, candidateRecord);
                }
            }
            Status();
        };
        // Cancels closing when the user keeps unsaved changes.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!ConfirmDiscard()) e.Cancel = true; };
    }
    /// <summary>
    /// Returns only a file name, while exists is asked about the full path in the source's
    /// directory.
    /// </summary>
    private static string NextCopyName(string source, Func<string, bool> exists)
    {
        string directory = Path.GetDirectoryName(source);
        string stem = Path.GetFileNameWithoutExtension(source);
        // All parsed suffixes are part of one filename: tovar_upravene_upravene_2.csv begins at 3.
        Match suffix = Regex.Match(stem, "(?:_upravene(?:_[0-9]+)?)+$", RegexOptions.IgnoreCase);
        int start = 1;
        if (suffix.Success)
        {
            stem = stem.Substring(0, suffix.Index);
            // The greedy pattern above took every stacked suffix, leaving the bare stem; only the
            // last _upravene segment gives the number, so _upravene_upravene_3 reads 3 and
            // counting starts at 4.
            Match count = Regex.Match(suffix.Value, "_upravene(?:_([0-9]+))?$", RegexOptions.IgnoreCase);
            int previous;
            // A missing number, as in a bare _upravene, starts at 2; a number of 0 also gives 2
            // through Math.Max, and int.MaxValue is excluded so previous + 1 cannot overflow.
            start = int.TryParse(count.Groups[1].Value, out previous) && previous < int.MaxValue ? Math.Max(2, previous + 1) : 2;
        }
        for (int number = start; ; number++)
        {
            // Number 1, giving the plain _upravene name, occurs only when the source had no
            // suffix.
            string result = stem + "_upravene" + (number == 1 ? "" : "_" + number.ToString(CultureInfo.InvariantCulture)) + ".csv";
            if (!exists(Path.Combine(directory, result))) return result;
        }
    }
    /// <summary>
    /// Returns a Slovak message for the first problem, or null. Names must pass Csv.IsValidName; a
    /// non-empty code, trimmed and compared case-sensitively, must not equal the code of another
    /// non-deleted row, using effective values that include unsaved edits.
    /// </summary>
    private string NameOrCodeError(int column, List<Field> current, string text)
    {
        if (column == csv.Name && !Csv.IsValidName(text)) return "Názov nesmie byť prázdny ani obsahovať nepovolené znaky.";
        string code = text.Trim();
        // An empty code is allowed, and columns other than name and code always pass.
        if (column != csv.Code || code.Length == 0) return null;
        for (int row = 1; row < csv.Rows.Count; row++)
        {
            List<Field> candidate = csv.Rows[row];
            // current is skipped by reference, so a row never conflicts with itself.
            if (!ReferenceEquals(candidate, current) && !csv.Deleted.Contains(candidate) && Value(candidate[csv.Code]).Trim() == code)
                return "Kód " + code + " už má položka " + Value(candidate[csv.Name]) + ".";
        }
        return null;
    }
    /// <summary>
    /// TextChanged handler for the editing control: recolors the text box on each keystroke and
    /// shows the error or the normal status line; its guards make it do nothing once the cell
    /// leaves edit mode or is not a name or code cell.
    /// </summary>
    private void ValidateEditorText(object sender, EventArgs args)
    {
        DataGridViewTextBoxEditingControl editor = (DataGridViewTextBoxEditingControl)sender;
        DataGridViewCell cell = grid.CurrentCell;
        if (csv == null || cell == null || !grid.IsCurrentCellInEditMode) return;
        int column = cell.ColumnIndex;
        if (column != csv.Name && column != csv.Code) return;
        string error = NameOrCodeError(column, cell.OwningRow.Tag as List<Field>, editor.Text);
        editor.BackColor = error == null ? SystemColors.Window : Color.MistyRose;
        editor.ForeColor = error == null ? SystemColors.WindowText : Color.DarkRed;
        if (error == null) Status(); else status.Text = error;
    }
    /// <summary>
    /// Rebuilds the parent menu for cell; disposing an item removes it from the collection, so the
    /// loop ends with an empty menu.
    /// </summary>
    private void PopulateParentMenu(DataGridViewCell cell)
    {
        while (parentMenu.Items.Count > 0) parentMenu.Items[0].Dispose();
        AddParentChoice(cell, "Bez skupiny", "");
        List<KeyValuePair<string, string>> groups = new List<KeyValuePair<string, string>>(csv.GroupNames(Value));
        // Groups come from csv.GroupNames over effective values and are sorted by name in the
        // current culture; & is doubled so the menu does not read it as a mnemonic.
        groups.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.Value, right.Value));
        if (groups.Count > 0) parentMenu.Items.Add(new ToolStripSeparator());
        foreach (KeyValuePair<string, string> group in groups)
            AddParentChoice(cell, group.Value.Replace("&", "&&") + " (" + group.Key + ")", group.Key);
    }
    private void AddParentChoice(DataGridViewCell cell, string label, string id)
    {
        // The entry whose id equals the cell's trimmed value is checked, and the empty id matches
        // Bez skupiny; a click writes the id into the cell, which CellValueChanged records like a
        // typed edit.
        ToolStripMenuItem item = new ToolStripMenuItem(label) { Checked = Convert.ToString(cell.Value).Trim() == id };
        item.Click += delegate { cell.Value = id; };
        parentMenu.Items.Add(item);
    }
    /// <summary>
    /// Copies or pastes the current color cell as clipboard text. Copy places the trimmed cell
    /// text, not a normalized form; paste goes through ApplyColor, so it stores #RRGGBB or leaves
    /// the cell unchanged.
    /// </summary>
    private void UseColorClipboard(bool paste)
    {
        DataGridViewCell cell = grid.CurrentCell;
        if (csv == null || cell == null || cell.ColumnIndex != csv.ColorIndex || !grid.EndEdit()) return;
        try
        {
            if (paste)
            {
                if (!ApplyColor(cell, Clipboard.GetText())) status.Text = "Schránka musí obsahovať farbu vo formáte #RRGGBB.";
            }
            else
            {
                Color ignored;
                string value = Convert.ToString(cell.Value).Trim();
                if (TryColor(value, out ignored)) { Clipboard.SetText(value); status.Text = "Farba " + value + " je skopírovaná."; }
            }
        }
        catch (System.Runtime.InteropServices.ExternalException) { status.Text = "Schránka je zaneprázdnená. Skúste to znova."; }
    }
    /// <summary>
    /// Static so Main can call it without a loaded file; writing cell.Value on a grid cell raises
    /// CellValueChanged, which records the edit.
    /// </summary>
    private static bool ApplyColor(DataGridViewCell cell, string text)
    {
        Color color;
        if (!TryColor(text, out color)) return false;
        cell.Value = string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        return true;
    }

    /// <summary>
    /// Draws the logo from filled rectangles on a white 332×205 bitmap; the two white rectangles
    /// drawn after dark ones cut openings into them. The caller owns the result and must dispose
    /// it.
    /// </summary>
    private static Bitmap DrawIxletiaLogo()
    {
        Bitmap result = new Bitmap(332, 205);
        using (Graphics graphics = Graphics.FromImage(result))
        {
            graphics.Clear(Color.White);
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(33, 32, 32)))
            {
                graphics.FillRectangle(dark, 54, 88, 83, 15);
                graphics.FillRectangle(dark, 12, 134, 125, 15);
                graphics.FillRectangle(dark, 54, 184, 83, 14);
                graphics.FillRectangle(dark, 166, 5, 15, 192);
                graphics.FillRectangle(dark, 198, 45, 25, 24);
                graphics.FillRectangle(Brushes.White, 207, 54, 7, 6);
                graphics.FillRectangle(dark, 202, 87, 15, 110);
                graphics.FillRectangle(dark, 239, 88, 81, 110);
                graphics.FillRectangle(Brushes.White, 254, 103, 51, 81);
            }
        }
        return result;
    }
    /// <summary>
    /// Chooses black or white text by perceived brightness with the 0.299/0.587/0.114 luma weights.
    /// For #2196F3: 9.87 + 88.05 + 27.70 = 125.6, below 128, so white; for #FFC107: 76.2 + 113.3 +
    /// 0.8 = 190.3, so black.
    /// </summary>
    private static Color Contrast(Color color)
    {
        return 0.299 * color.R + 0.587 * color.G + 0.114 * color.B >= 128 ? Color.Black : Color.White;
    }
    // Accepts #RRGGBB, RRGGBB or opaque #FFRRGGBB.
    private static bool TryColor(string text, out Color color)
    {
        text = text.Trim();
        // The # is removed before the FF check, so #FF2196F3 becomes FF2196F3 and then 2196F3.
        if (text.StartsWith("#", StringComparison.Ordinal)) text = text.Substring(1);
        // Only an FF alpha is stripped; any other eight-digit value stays eight long and is
        // rejected below.
        if (text.Length == 8 && text.StartsWith("FF", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2);
        int rgb;
        // AllowHexSpecifier accepts hex digits only, with no sign or prefix; six digits fit in 24
        // bits, so OR-ing with 0xFF000000 gives an opaque color.
        if (text.Length == 6 && int.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb))
        {
            color = Color.FromArgb(unchecked((int)0xFF000000) | rgb);
            return true;
        }
        color = Color.Empty;
        return false;
    }
    /// <summary>
    /// True when nothing is unsaved or the user agrees to discard; callers abandon their action on
    /// false.
    /// </summary>
    private bool ConfirmDiscard()
    {
        return !dirty || MessageBox.Show(this, "Zahodiť neuložené úpravy?", Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }
    /// <summary>
    /// Loads the embedded sample; the path in the personal folder names the document and supplies
    /// the save dialog's folder, while the data comes from the stream. A missing resource leaves
    /// the editor unchanged.
    /// </summary>
    private void LoadSample()
    {
        using (Stream stream = typeof(Editor).Assembly.GetManifestResourceStream("ixletia.sample.csv"))
        {
            if (stream == null) return;
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "vzor_ixletia.csv");
            LoadCsv(path, stream);
        }
    }
    /// <summary>
    /// Commits or rejects a pending edit and asks about unsaved changes before replacing anything.
    /// The new Csv is built before any state is reset, so if parsing throws, only the message box
    /// appears and the previous file and its edits stay loaded.
    /// </summary>
    private void LoadCsv(string path, Stream input = null)
    {
        if (!grid.EndEdit() || !ConfirmDiscard()) return;
        try
        {
            csv = new Csv(path, input);
            edits.Clear();
            undoSteps.Clear();
            marked.Clear();
            deleteMarked.Enabled = recolorMarked.Enabled = false;
            undo.Enabled = false;
            dirty = false;
            save.Enabled = true;
            // Adding rows needs both the type and item_id columns.
            addProduct.Enabled = addGroup.Enabled = csv.Type >= 0 && csv.ItemId >= 0;
            // Columns are rebuilt before rows; clearing a non-empty search already refreshes
            // through TextChanged, and RefreshGrid then runs once more.
            ConfigureColumns();
            search.Clear();
            RefreshGrid();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "CSV sa nepodarilo otvoriť");
        }
    }
    /// <summary>
    /// Effective text of a field: the overlay entry if there is one, otherwise the parsed value; it
    /// is passed as a delegate to the Csv helpers so they see unsaved edits.
    /// </summary>
    private string Value(Field field)
    {
        string edited;
        return edits.TryGetValue(field, out edited) ? edited : field.Value;
    }
    /// <summary>
    /// Appends a record through csv.AddRow, which receives Value so it works from effective values;
    /// undo takes the record out of csv.Rows and drops any overlay entries for its fields.
    /// </summary>
    private void AddRow(bool group)
    {
        if (csv == null || !grid.EndEdit()) return;
        List<Field> row = csv.AddRow(group, Value);
        undoSteps.Push(() =>
        {
            csv.Rows.Remove(row);
            foreach (Field field in row) edits.Remove(field);
        });
        undo.Enabled = true;
        dirty = true;
        // Clears the search so the new row is shown, then finds its grid row by Tag and opens its
        // name cell for editing.
        search.Clear();
        RefreshGrid();
        foreach (DataGridViewRow visible in grid.Rows)
        {
            if (!ReferenceEquals(visible.Tag, row)) continue;
            grid.CurrentCell = visible.Cells[csv.Name];
            grid.Focus();
            grid.BeginEdit(true);
            break;
        }
    }
    /// <summary>
    /// Runs the latest undo closure and rebuilds the grid from the restored state; dirty stays set
    /// afterwards.
    /// </summary>
    private void UndoLast()
    {
        if (csv == null || !grid.EndEdit() || undoSteps.Count == 0) return;
        undoSteps.Pop()();
        undo.Enabled = undoSteps.Count > 0;
        dirty = true;
        // Undo can take an added row out again or give a marked group back its child, so marks
        // that no longer apply are dropped, as after an edit.
        marked.RemoveWhere(item => !csv.Rows.Contains(item) || !CanMark(item));
        deleteMarked.Enabled = marked.Count > 0;
        recolorMarked.Enabled = marked.Count > 0 && csv.ColorIndex >= 0;
        RefreshGrid();
    }
    /// <summary>
    /// Decides whether a record may be marked for deletion or recoloring. Items (type 1), and every
    /// row of a file without a type column, qualify; types other than 1 and 2 never do.
    /// </summary>
    private bool CanMark(List<Field> record)
    {
        string type = csv.Type < 0 ? "1" : Value(record[csv.Type]).Trim();
        if (type == "1") return true;
        if (type != "2" || csv.ItemId < 0 || csv.ParentId < 0) return false;
        int id;
        // A group needs a positive integer item_id and no non-deleted row whose parent_id parses
        // to the same number, so a child with parent_id 02 still blocks group 2.
        if (!int.TryParse(Value(record[csv.ItemId]), out id) || id <= 0) return false;
        for (int row = 1; row < csv.Rows.Count; row++)
        {
            List<Field> candidate = csv.Rows[row];
            int parent;
            if (!csv.Deleted.Contains(candidate) && int.TryParse(Value(candidate[csv.ParentId]), out parent) && parent == id)
                return false;
        }
        return true;
    }
    /// <summary>
    /// Makes the mark check box read-only, with an explaining tooltip, for records that cannot be
    /// marked, and unticks it if it was ticked.
    /// </summary>
    private void UpdateMarkCell(DataGridViewRow row, List<Field> record)
    {
        DataGridViewCell markCell = row.Cells[csv.Rows[0].Count + 1];
        bool deletable = CanMark(record);
        markCell.ReadOnly = !deletable;
        markCell.ToolTipText = deletable ? "" : "Skupinu možno zmazať, keď je prázdna a má platné ID.";
        if (!deletable && Equals(markCell.Value, true)) markCell.Value = false;
    }
    /// <summary>
    /// Sets the color field of every marked record to #RRGGBB as a single undo step, skipping
    /// fields that already show that color.
    /// </summary>
    private void RecolorMarked(Color color)
    {
        string value = string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        Dictionary<Field, string> previous = new Dictionary<Field, string>();
        foreach (List<Field> record in marked)
        {
            Field colorField = record[csv.ColorIndex];
            if (Value(colorField) == value) continue;
            string oldValue;
            edits.TryGetValue(colorField, out oldValue);
            // previous stores the overlay text each field had, or null when it had none, so undo
            // either restores the entry or removes it.
            previous.Add(colorField, oldValue);
            if (colorField.Value == value) edits.Remove(colorField); else edits[colorField] = value;
        }
        // Marks are cleared even when nothing changed, and in that case no undo step is pushed.
        marked.Clear();
        deleteMarked.Enabled = recolorMarked.Enabled = false;
        if (previous.Count == 0) { RefreshGrid(); return; }
        undoSteps.Push(() =>
        {
            foreach (KeyValuePair<Field, string> item in previous)
            {
                if (item.Value == null) edits.Remove(item.Key); else edits[item.Key] = item.Value;
            }
        });
        undo.Enabled = true;
        dirty = true;
        RefreshGrid();
    }
    /// <summary>
    /// Soft delete: marked records go into csv.Deleted but stay in csv.Rows, so undo only has to
    /// take the same records out of the set again.
    /// </summary>
    private void DeleteMarked()
    {
        List<List<Field>> removed = new List<List<Field>>(marked);
        csv.Deleted.UnionWith(removed);
        marked.Clear();
        deleteMarked.Enabled = recolorMarked.Enabled = false;
        undoSteps.Push(() => csv.Deleted.ExceptWith(removed));
        undo.Enabled = true;
        dirty = true;
        RefreshGrid();
    }
    /// <summary>
    /// Maps known English headers, trimmed and compared case-insensitively, to Slovak captions used
    /// only for display; other headers are shown trimmed.
    /// </summary>
    private static string SlovakColumnName(string header)
    {
        switch (header.Trim().ToLowerInvariant())
        {
            case "name": return "Názov";
            case "price": return "Cena";
            case "amount": return "Množstvo";
            case "vat": return "DPH";
            case "code": return "Kód";
            case "linkplu": return "Prepojené PLU";
            case "type": return "Typ";
            case "item_id": return "ID položky";
            case "parent_id": return "ID skupiny";
            case "color": return "Farba";
            case "category": return "Kategória";
            default: return header.Trim();
        }
    }
    /// <summary>
    /// Rebuilds the columns to match the header record. Indexes 0..n-1 mirror the CSV columns, n is
    /// the read-only computed group name, and n+1 is the mark check box; the handlers rely on these
    /// indexes.
    /// </summary>
    private void ConfigureColumns()
    {
        refreshing = true;
        try
        {
            grid.Rows.Clear();
            grid.Columns.Clear();
            List<Field> header = csv.Rows[0];
            for (int i = 0; i < header.Count; i++)
            {
                int index = grid.Columns.Add("csv" + i, SlovakColumnName(header[i].Value));
                DataGridViewColumn column = grid.Columns[index];
                // Only name, code and item_id, plus the group name column, can be sorted, and only
                // through SortByHeader.
                column.SortMode = i == csv.Name || i == csv.Code || i == csv.ItemId
                    ? DataGridViewColumnSortMode.Programmatic : DataGridViewColumnSortMode.NotSortable;
                column.Width = i == csv.Name ? 180 : (i == csv.ColorIndex ? 115 : 78);
                if (i == csv.ColorIndex)
                {
                    column.ToolTipText = "Dvojklikom vyberiete farbu, cez pravé tlačidlo ju kopírujete alebo vkladáte.";
                }
            }
            DataGridViewTextBoxColumn parent = new DataGridViewTextBoxColumn
            {
                Name = "parent",
                HeaderText = "Zaradenie",
                Width = 120,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.Programmatic
            };
            grid.Columns.Add(parent);
            DataGridViewCheckBoxColumn mark = new DataGridViewCheckBoxColumn
            {
                HeaderText = "Označiť",
                Width = 62,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            grid.Columns.Add(mark);
            // Shows the group name right after parent_id and the mark column first; DisplayIndex
            // changes only the visual order, not the indexes above.
            if (csv.ParentId >= 0) parent.DisplayIndex = csv.ParentId + 1;
            mark.DisplayIndex = 0;
        }
        finally { refreshing = false; }
    }
    /// <summary>
    /// Tints group rows and, when a color column exists, gives the color cell its color and a
    /// contrasting text color; an unparseable color resets the cell style so the row style shows
    /// through.
    /// </summary>
    private void StyleRow(DataGridViewRow row, List<Field> record)
    {
        bool group = csv.Type >= 0 && Value(record[csv.Type]) == "2";
        row.DefaultCellStyle.BackColor = group ? Color.FromArgb(235, 240, 247) : Color.White;
        if (csv.ColorIndex < 0) return;
        DataGridViewCell colorCell = row.Cells[csv.ColorIndex];
        Color color;
        if (!TryColor(Value(record[csv.ColorIndex]), out color))
        {
            colorCell.Style = null;
            return;
        }
        colorCell.Style.SelectionBackColor = colorCell.Style.BackColor = color;
        colorCell.Style.SelectionForeColor = colorCell.Style.ForeColor = Contrast(color);
    }
    /// <summary>
    /// Maps a sort combo index to the column it sorts; 4 is the computed group name column at
    /// Rows[0].Count, and 0 or any other index means file order.
    /// </summary>
    private int SortColumn(int option)
    {
        if (csv == null) return -1;
        switch (option)
        {
            case 1: return csv.Name;
            case 2: return csv.Code;
            case 3: return csv.ItemId;
            case 4: return csv.Rows[0].Count;
            default: return -1;
        }
    }
    /// <summary>
    /// A header click selects the sort option bound to that column, and clicking the active column
    /// toggles the direction instead. Setting SelectedIndex fires the combo handler, which resets
    /// to ascending and refreshes; columns without an option are ignored.
    /// </summary>
    private void SortByHeader(int column)
    {
        if (csv == null || column < 0 || !grid.EndEdit()) return;
        for (int option = 1; option < sort.Items.Count; option++)
        {
            if (SortColumn(option) != column) continue;
            if (sort.SelectedIndex == option) { descending = !descending; RefreshGrid(); }
            else sort.SelectedIndex = option;
            return;
        }
    }
    // Item numbers are decimal IDs, so compare numerically while leaving empty values last.
    private static int CompareItemNumbers(string left, string right)
    {
        left = left.Trim();
        right = right.Trim();
        if (left.Length == 0) return right.Length == 0 ? 0 : 1;
        if (right.Length == 0) return -1;
        decimal a, b;
        // NumberStyles.None accepts digits only, with no sign, decimal point or spaces, so 2 and
        // 10 compare as 2 < 10, while -1 or 1.5 count as malformed.
        bool numericLeft = decimal.TryParse(left, NumberStyles.None, CultureInfo.InvariantCulture, out a);
        bool numericRight = decimal.TryParse(right, NumberStyles.None, CultureInfo.InvariantCulture, out b);
        if (numericLeft && numericRight) return a.CompareTo(b);
        // Real IDs are ordered ahead of malformed values.
        if (numericLeft != numericRight) return numericLeft ? -1 : 1;
        return StringComparer.CurrentCultureIgnoreCase.Compare(left, right);
    }
    /// <summary>
    /// Recomputed from effective values, so overlay edits are counted.
    /// </summary>
    private void RefreshDuplicates()
    {
        duplicateCodes = csv.Duplicates(csv.Code, Value);
        duplicateIds = csv.Duplicates(csv.ItemId, Value);
    }
    /// <summary>
    /// Rebuilds every grid row from csv.Rows and the overlay; it does nothing while a pending edit
    /// cannot be committed.
    /// </summary>
    private void RefreshGrid()
    {
        if (csv == null || !grid.EndEdit()) return;
        refreshing = true;
        try
        {
            grid.Rows.Clear();
            RefreshDuplicates();
            Dictionary<string, string> groups = csv.GroupNames(Value);
            string term = search.Text.Trim();
            CompareInfo compare = CultureInfo.GetCultureInfo("sk-SK").CompareInfo;
            List<int> rows = new List<int>();
            // Row indexes skip the header at 0 and soft-deleted records; sorting works on this
            // index list, so csv.Rows keeps file order.
            for (int i = 1; i < csv.Rows.Count; i++) if (!csv.Deleted.Contains(csv.Rows[i])) rows.Add(i);
            int sortColumn = SortColumn(sort.SelectedIndex);
            if (sortColumn >= 0) rows.Sort(delegate(int left, int right)
            {
                bool byParentName = sort.SelectedIndex == 4;
                string leftText = byParentName ? csv.ParentName(csv.Rows[left], groups, Value) : Value(csv.Rows[left][sortColumn]);
                string rightText = byParentName ? csv.ParentName(csv.Rows[right], groups, Value) : Value(csv.Rows[right][sortColumn]);
                // Name and group name are compared with Slovak culture rules, ignoring case; code
                // and item id use CompareItemNumbers, so codes made of digits also sort
                // numerically.
                int result = sort.SelectedIndex == 1 || byParentName
                    ? compare.Compare(leftText, rightText, CompareOptions.IgnoreCase)
                    : CompareItemNumbers(leftText, rightText);
                // Equal keys fall back to file position, and only non-tie results are negated for
                // descending order, so ties keep file order in both directions.
                if (result == 0) return left.CompareTo(right);
                return descending ? -result : result;
            });
            // Shows the sort arrow only on the active column.
            foreach (DataGridViewColumn column in grid.Columns)
                column.HeaderCell.SortGlyphDirection = column.Index == sortColumn ? (descending ? SortOrder.Descending : SortOrder.Ascending) : SortOrder.None;
            foreach (int rowNumber in rows)
            {
                List<Field> record = csv.Rows[rowNumber];
                string name = Value(record[csv.Name]);
                string code = csv.Code >= 0 ? Value(record[csv.Code]) : "";
                bool group = csv.Type >= 0 && Value(record[csv.Type]) == "2";
                string id = group && csv.ItemId >= 0 ? Value(record[csv.ItemId]) : "";
                // Keeps a row when the term occurs in the name (Slovak rules, ignoring case and
                // accents), in the code, or, for group rows only, in the item id; an empty term
                // matches every row because IndexOf finds an empty string at 0.
                if (compare.IndexOf(name, term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) < 0 &&
                    code.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0 &&
                    id.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                // Grid row layout: the CSV values, then the group name, then the mark, which is
                // true only for markable records still in marked.
                object[] values = new object[record.Count + 2];
                for (int cell = 0; cell < record.Count; cell++) values[cell] = Value(record[cell]);
                values[record.Count] = csv.ParentName(record, groups, Value);
                values[record.Count + 1] = CanMark(record) && marked.Contains(record);
                DataGridViewRow row = grid.Rows[grid.Rows.Add(values)];
                UpdateMarkCell(row, record);
                // Tag links the grid row back to its record; every handler finds the record
                // through it.
                row.Tag = record;
                StyleRow(row, record);
            }
        }
        finally { refreshing = false; }
        Status();
    }
    /// <summary>
    /// Builds the status line from the file name, the shown row count, the unsaved flag and a
    /// warning while duplicates remain.
    /// </summary>
    private void Status()
    {
        status.Text = Path.GetFileName(csv.Path) + "    •    Zobrazené riadky: " + grid.Rows.Count +
            (dirty ? "    •    Neuložené úpravy" : "") +
            (duplicateCodes.Count + duplicateIds.Count > 0 ? "    •    Opravte duplicity" : "");
    }
    /// <summary>
    /// Saves a copy after three checks in order: every non-deleted row needs a valid name, group
    /// ids must pass csv.GroupIdError, and no code or id may be duplicated.
    /// </summary>
    private void SaveCsv()
    {
        if (csv == null || !grid.EndEdit()) return;
        for (int row = 1; row < csv.Rows.Count; row++)
        {
            List<Field> record = csv.Rows[row];
            string name = Value(record[csv.Name]);
            if (!csv.Deleted.Contains(record) && !Csv.IsValidName(name))
            {
                MessageBox.Show(this, "Opravte prázdny názov alebo nepovolené znaky v názve „" + name + "“.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        string error = csv.GroupIdError(Value);
        if (error != null) { MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        RefreshDuplicates();
        if (duplicateCodes.Count > 0 || duplicateIds.Count > 0)
        {
            MessageBox.Show(this, "Pred uložením opravte duplicitné hodnoty v stĺpcoch Kód a ID položky.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using (SaveFileDialog dialog = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            DefaultExt = "csv",
            InitialDirectory = Path.GetDirectoryName(csv.Path),
            FileName = NextCopyName(csv.Path, File.Exists)
        })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Refuses to save over the opened file, comparing full paths without regard to case.
            if (string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(csv.Path), StringComparison.OrdinalIgnoreCase))
            { MessageBox.Show(this, "Vyberte iný názov, aby sa zachoval pôvodný súbor.", Text); return; }
            // Writes to a unique temporary file beside the target first, then replaces the target
            // or moves the file into place, so the target is not touched until the bytes are fully
            // written. The finally block removes a leftover temporary file and ignores failures.
            string temporary = dialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, csv.Export(edits));
                if (File.Exists(dialog.FileName)) File.Replace(temporary, dialog.FileName, null);
                else File.Move(temporary, dialog.FileName);
                // Only a successful save clears dirty; csv.Path still names the opened file, so
                // the next save proposes the next free copy name.
                dirty = false;
                status.Text = "Uložené: " + Path.GetFileName(dialog.FileName);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "CSV sa nepodarilo uložiť"); return; }
            finally
            {
                if (File.Exists(temporary))
                {
                    try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}
