/*
 * A login dialog with one token box, which forwards each Login click, or Enter through
 * AcceptButton, to ButtonClicked; the owner then reads the text through GetToken.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace obdaVia
{
    /// <summary>
    /// Asks for the personal access token. The button raises ButtonClicked.
    /// </summary>
    public class TokenInput : Form
    {
        public event EventHandler ButtonClicked;

        private TextBox token_box;
        private Button login_button;

        public TokenInput()
        {
            Label token_label = new Label { Text = "Personal access token:", AutoSize = true, Location = new Point(12, 12) };
            this.token_box = new TextBox { Name = "token_box", Location = new Point(12, 32), Width = 360 };
            this.login_button = new Button { Name = "login_button", Text = "Login", Location = new Point(297, 62) };
            // The event's sender is the form, not the button, and it fires even when the box is
            // empty.
            this.login_button.Click += (sender, e) => ButtonClicked?.Invoke(this, e);
            this.Controls.AddRange(new Control[] { token_label, this.token_box, this.login_button });
            this.AcceptButton = this.login_button;
            this.ClientSize = new Size(384, 97);
            this.Text = "melnovex login";
        }

        public string GetToken()
        {
            // The text is returned exactly as typed, neither trimmed nor checked, and is empty
            // when nothing was entered.
            return token_box.Text;
        }
    }
}
