namespace VelraRo;

/// <summary>
/// Keyboard-first UX helpers: explicit tab order so staff can run the whole
/// OPD flow (reception → vitals → doctor → billing) without the mouse.
/// Reusable for every screen, present and future.
/// </summary>
public static class KeyboardHelper
{
    /// <summary>
    /// Assigns TabIndex values from list order. Labels are skipped so focus
    /// never lands on a non-editable control. Pass controls in the exact order
    /// staff should fill them.
    /// </summary>
    public static void SetTabSequence(params Control[] orderedControls)
    {
        for (int i = 0; i < orderedControls.Length; i++)
        {
            Control control = orderedControls[i];
            // TabIndex orders siblings only; controls in different containers follow their
            // containers' order.
            control.TabIndex = i;
            control.TabStop = control is not Label;
            if (control is DataGridView grid)
            {
                // Tab moves out of the grid (straight to the next control)
                // instead of trapping focus inside cell-by-cell navigation.
                grid.StandardTab = true;
            }
        }
    }

    /// <summary>
    /// Pressing Enter in single-line inputs (text boxes, pickers, combos)
    /// behaves like Tab — staff can walk down a form with Enter alone.
    /// Multiline text boxes are left untouched (Enter still makes new lines).
    /// </summary>
    public static void EnableEnterAsTab(Control container)
    {
        foreach (Control control in container.Controls)
        {
            // && binds tighter than ||, so the Multiline check applies only to TextBox.
            if (control is TextBox tb && !tb.Multiline || control is ComboBox or DateTimePicker)
            {
                // Unsub before subscribe so repeated calls never double-fire.
                control.KeyDown -= SingleLine_KeyDown;
                control.KeyDown += SingleLine_KeyDown;
            }

            if (control.HasChildren)
            {
                EnableEnterAsTab(control);
            }
        }
    }

    private static void SingleLine_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter || sender is not Control control)
        {
            return;
        }

        // Without this the Enter keystroke still reaches the control, and a single-line TextBox
        // then plays the system beep.
        e.SuppressKeyPress = true;
        // FindForm is null for a control not yet on a form, so nothing happens; wrap sends Enter
        // on the last field back to the first.
        control.FindForm()?.SelectNextControl(control, forward: true,
            tabStopOnly: true, nested: true, wrap: true);
    }
}
