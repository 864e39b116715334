/*
 * Gives a form the dark palette: the form and each direct child control take its background and
 * text colors, and buttons become flat and borderless on a lighter gray.
 */
using System.Drawing;
using System.Windows.Forms;

internal static class PortalBrand {
    public static void Dark(Form form) {
        form.BackColor = Color.FromArgb(29, 31, 40);
        form.ForeColor = Color.FromArgb(232, 234, 240);
        foreach (Control control in form.Controls) {
            control.BackColor = form.BackColor;
            control.ForeColor = form.ForeColor;
            Button button = control as Button;
            if (button == null) continue;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Color.FromArgb(52, 56, 72);
        }
    }
}
