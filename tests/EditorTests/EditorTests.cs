/*
 * Exercises the Editor window end to end by creating it through reflection, loading a sample CSV
 * that sits next to the test assembly, and then calling its private methods and reading its
 * private fields. Each test opens a fresh window through OpenSample and disposes it with using.
 * The only state the tests share is the system clipboard. Assertions check the grid rows and
 * cells, the editor's internal collections and the status texts it shows.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Drives the real Editor window by reflection, since its members are private.
public class EditorTests
{
    /// <summary>
    /// Instance must be included with NonPublic, because a lookup that names neither Instance nor
    /// Static finds no members.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Passing true makes a missing Editor type throw when the test class first loads, rather than
    /// returning null and failing later.
    /// </summary>
    static readonly Type EditorType = Type.GetType("Editor, Editor", true);

    static Form OpenSample()
    {
        // The true argument allows a non-public parameterless constructor to be used.
        Form editor = (Form)Activator.CreateInstance(EditorType, true);
        editor.StartPosition = FormStartPosition.Manual;
        // The window is placed far off screen but still shown, so its controls get handles and
        // visibility checks such as the menu's Visible work.
        editor.Location = new Point(-3000, 0);
        editor.Show();
        // The sample file is resolved beside the test assembly, so it has to be copied into the
        // build output.
        string sample = Path.Combine(Path.GetDirectoryName(typeof(EditorTests).Assembly.Location), "sample.csv");
        Call(editor, "LoadCsv", sample, null);
        // Pending window messages are processed so that the grid reflects the loaded file before
        // any assertion runs.
        Application.DoEvents();
        return editor;
    }
    static object Call(Form editor, string method, params object[] args) => EditorType.GetMethod(method, Private).Invoke(editor, args);
    static T Get<T>(Form editor, string field) => (T)EditorType.GetField(field, Private).GetValue(editor);
    static int ColorColumn(Form editor)
    {
        object csv = Get<object>(editor, "csv");
        return (int)csv.GetType().GetField("ColorIndex").GetValue(csv);
    }
    /// <summary>
    /// Single throws when the name matches no row or more than one, so a filtered-out or duplicated
    /// name fails the test at once.
    /// </summary>
    static DataGridViewRow Row(DataGridView grid, string name) => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == name);

    [Fact]
    public void SearchFiltersByNameCodeAndGroupId()
    {
        using (Form editor = OpenSample())
        {
            DataGridView grid = Get<DataGridView>(editor, "grid");
            TextBox search = Get<TextBox>(editor, "search");
            Func<string[]> names = () => grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToArray();
            // Setting Text filters the grid synchronously. The expected rows show that "vino"
            // matches "Víno", so the match ignores case and accents.
            search.Text = "vino";
            Assert.Equal(new[] { "Víno biele 0.1 l", "Víno červené 0.1 l" }, names());
            // "2" is Alko's group ID and part of four codes; the item IDs 102 and 112 are not searched.
            search.Text = "2";
            Assert.Equal(new[] { "Alko", "Zmrzlina", "Káva espresso", "Minerálna voda 0.5 l", "Víno biele 0.1 l" }, names());
            search.Text = "";
            // An empty search restores all 20 rows of the sample.
            Assert.Equal(20, grid.Rows.Count);
        }
    }

    [Fact]
    public void ColorIsCopiedAndPastedThroughTheClipboard()
    {
        using (Form editor = OpenSample())
        {
            DataGridView grid = Get<DataGridView>(editor, "grid");
            Label status = Get<Label>(editor, "status");
            int color = ColorColumn(editor);
            grid.CurrentCell = Row(grid, "Nápoje").Cells[color];
            // Passing false copies the current cell's color, and passing true pastes into it.
            Call(editor, "UseColorClipboard", false);
            Assert.Equal("#2196F3", Clipboard.GetText());
            Assert.Equal("Farba #2196F3 je skopírovaná.", status.Text);

            DataGridViewCell coffee = Row(grid, "Káva espresso").Cells[color];
            grid.CurrentCell = coffee;
            Call(editor, "UseColorClipboard", true);
            Assert.Equal("#2196F3", coffee.Value);
            Assert.Contains("#2196F3", Get<IDictionary>(editor, "edits").Values.Cast<string>());
            Assert.Contains("Neuložené úpravy", status.Text);

            Clipboard.SetText("modrá");
            DataGridViewCell tonic = Row(grid, "Tonik").Cells[color];
            grid.CurrentCell = tonic;
            Call(editor, "UseColorClipboard", true);
            // Text that is not in #RRGGBB form is rejected, so Tonik's empty color stays empty.
            Assert.Equal("", tonic.Value);
            Assert.Equal("Schránka musí obsahovať farbu vo formáte #RRGGBB.", status.Text);
        }
    }

    [Fact]
    public void RightClickOnColorCellOpensTheColorMenu()
    {
        using (Form editor = OpenSample())
        {
            DataGridView grid = Get<DataGridView>(editor, "grid");
            ContextMenuStrip menu = Get<ContextMenuStrip>(editor, "colorMenu");
            // The protected handler is invoked directly to simulate a right click without real
            // mouse input.
            MethodInfo mouseDown = typeof(DataGridView).GetMethod("OnCellMouseDown", Private);
            Action<string, int> rightClick = (name, column) => mouseDown.Invoke(grid, new object[] {
                new DataGridViewCellMouseEventArgs(column, Row(grid, name).Index, 5, 5, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0)) });
            int color = ColorColumn(editor);

            // A right click on column 0 must not open the color menu.
            rightClick("Nápoje", 0);
            Assert.False(menu.Visible);
            rightClick("Nápoje", color);
            Assert.True(menu.Visible);
            Assert.Same(Row(grid, "Nápoje").Cells[color], grid.CurrentCell);
            // The first item is enabled for Nápoje's filled color but not for Tonik's empty one.
            Assert.True(menu.Items[0].Enabled);
            // The menu is closed so that the next right click has to reopen it.
            menu.Close();
            rightClick("Tonik", color);
            Assert.True(menu.Visible);
            Assert.False(menu.Items[0].Enabled);
            menu.Close();
        }
    }

    [Fact]
    public void UndoThatGivesAMarkedGroupAChildAgainDropsTheMark()
    {
        using (Form editor = OpenSample())
        {
            DataGridView grid = Get<DataGridView>(editor, "grid");
            Call(editor, "AddRow", true);
            // EndEdit commits the newly added group row before it is looked up by name.
            grid.EndEdit();
            DataGridViewRow group = Row(grid, "Nová skupina");
            const int parent = 7; // parent_id in the sample
            Row(grid, "Rum").Cells[parent].Value = "3";
            Row(grid, "Rum").Cells[parent].Value = "";
            // The last column is the mark checkbox.
            group.Cells[grid.Columns.Count - 1].Value = true;
            Assert.True(Get<Button>(editor, "deleteMarked").Enabled);

            // Undo reverts the clearing of Rum's parent, so the marked group has a child again and
            // its mark must be dropped.
            Call(editor, "UndoLast");
            Assert.Equal("3", Row(grid, "Rum").Cells[parent].Value);
            Assert.Empty(Get<IEnumerable>(editor, "marked").Cast<object>());
            Assert.False(Get<Button>(editor, "deleteMarked").Enabled);
        }
    }
}
