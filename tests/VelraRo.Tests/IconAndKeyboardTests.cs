/*
 * Tests icon creation and keyboard navigation. The icon test writes the icon file twice to the
 * same path. It then reads the ICO header and the seven 16-byte directory entries to check the
 * image sizes, and checks that the loaded window icon is 256 pixels wide. The keyboard test builds
 * a small form, applies a tab sequence and the Enter-as-Tab behaviour, and sends Enter keys
 * through the protected key handler.
 */
using System.Reflection;

namespace VelraRo.Tests;

public sealed class IconTests
{
    [Fact]
    public void CreateWritesAnIcoWithSevenSizesAndLoadGivesTheWindowItsIcon()
    {
        // A new GUID-named folder under the temp path keeps runs apart, and creation has to work
        // even though that folder does not exist yet.
        string ico = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "VelraRo.ico");
        IconGenerator.CreateVelraRoIcon(ico);
        // The second call only passes if writing over an existing icon is allowed.
        IconGenerator.CreateVelraRoIcon(ico); // replaces the earlier file

        using var reader = new BinaryReader(File.OpenRead(ico));
        // ICO header: reserved word 0, type 1 (icon), then the image count, 7.
        Assert.Equal((0, 1, 7), (reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16()));
        var sizes = new List<int>();
        for (int i = 0; i < 7; i++)
        {
            // The first byte of each directory entry is the width; the other 15 bytes of the entry
            // are skipped.
            sizes.Add(reader.ReadByte());
            reader.ReadBytes(15);
        }
        // In the ICO format a width byte of 0 means 256, so the icon holds 16, 24, 32, 48, 64, 128
        // and 256 pixel images.
        Assert.Equal(new[] { 16, 24, 32, 48, 64, 128, 0 }, sizes);
        // Neither write may leave a .tmp file beside the icon.
        Assert.False(File.Exists(ico + ".tmp"));
        // A path made only of whitespace is rejected with ArgumentException instead of being
        // written.
        Assert.Throws<ArgumentException>(() => IconGenerator.CreateVelraRoIcon(" "));

        using Icon icon = IconGenerator.LoadVelraRoIcon();
        Assert.Equal(256, icon.Width);
    }
}

public sealed class KeyboardTests
{
    [Fact]
    public void EnterMovesToTheNextFieldInSingleLineInputsOnlyAndTabSequencesSkipLabels()
    {
        using var form = new Form();
        var label = new Label { Text = "Name" };
        var name = new TextBox();
        var notes = new TextBox { Multiline = true };
        var grid = new DataGridView();
        var save = new Button();
        // The controls are added in reverse, so the tab order checked below must come from
        // SetTabSequence and not from the order they were added in.
        form.Controls.AddRange(new Control[] { save, grid, notes, name, label });
        KeyboardHelper.SetTabSequence(label, name, notes, grid, save);
        KeyboardHelper.EnableEnterAsTab(form);
        KeyboardHelper.EnableEnterAsTab(form); // a second call does not make Enter jump twice
        form.Show();

        // The label gets no tab stop, the text box keeps one, and the grid gets StandardTab so Tab
        // leaves it instead of moving between its cells.
        Assert.Equal((false, true, true), (label.TabStop, name.TabStop, grid.StandardTab));
        name.Focus();
        // In a single-line box, Enter is swallowed and focus moves to the next control in the
        // sequence.
        Assert.True(PressEnter(name).SuppressKeyPress);
        Assert.Same(notes, form.ActiveControl);
        // In a multiline box, Enter is not suppressed and focus stays, so it can still insert a
        // line break.
        Assert.False(PressEnter(notes).SuppressKeyPress);
        Assert.Same(notes, form.ActiveControl);
    }

    /// <summary>
    /// OnKeyDown is protected, so it is called by reflection; the same args object is returned so
    /// the caller can read the SuppressKeyPress value that the handlers set.
    /// </summary>
    private static KeyEventArgs PressEnter(Control control)
    {
        var args = new KeyEventArgs(Keys.Enter);
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, new object[] { args });
        return args;
    }
}
