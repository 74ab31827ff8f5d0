/*
 * Checks the main window's start state, the Rebuild Master help panel, moving between fields by
 * keyboard, and the exit button. Each test uses a fresh MainWindow and needs no server.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GarvoVik.Tests
{
    public class FormTests
    {
        [Fact]
        public void Start_OpensTheMainWindowWithTheDatabaseColumns()
        {
            using (var w = new MainWindow())
            {
                Assert.Equal("JALRIDOR Collations Convert", w.Form.Text);
                Assert.Equal(new[] { "Name", "Size", "Owner", "Created", "Status", "Collation", "User Access", "Recovery", "All" },
                    w.List.Columns.Cast<ColumnHeader>().Select(c => c.Text));
                // At start the connection group is enabled and the panRM help panel is hidden.
                Assert.True(w.Find<GroupBox>("groupBox1").Enabled);
                Assert.False(w.Find<Panel>("panRM").Visible);
            }
        }

        [Fact]
        public void RebuildMaster_ShowsTheHelpAndLocksTheConnection_XClosesIt()
        {
            using (var w = new MainWindow())
            {
                // button1 opens panRM with the rebuild help text. It also disables the connection
                // group and the Converter button until butRMast closes the panel again.
                w.Click("button1");
                Assert.True(w.Find<Panel>("panRM").Visible);
                Assert.Contains("REBUILDDATABASE", w.Find<TextBox>("txtHelp").Text);
                Assert.False(w.Find<GroupBox>("groupBox1").Enabled);
                Assert.False(w.Find<Button>("butConverter").Enabled);

                w.Click("butRMast");
                Assert.False(w.Find<Panel>("panRM").Visible);
                Assert.True(w.Find<GroupBox>("groupBox1").Enabled);
                Assert.True(w.Find<Button>("butConverter").Enabled);
            }
        }

        [Fact]
        public void Keyboard_EnterMovesToTheNextField_EscBack()
        {
            using (var w = new MainWindow())
            {
                var server = w.Find<TextBox>("txtServer");
                server.Focus();
                // Enter moves focus from the server field to the login field, and Esc moves it
                // back.
                Press(server, '\r');
                Assert.Same(w.Find<TextBox>("txtLogin"), w.Form.ActiveControl);
                Press(w.Find<TextBox>("txtLogin"), (char)27);
                Assert.Same(server, w.Form.ActiveControl);
            }
        }

        // A WM_CHAR as the focused field receives it: the form sees it first (KeyPreview)
        private static void Press(Control field, char key)
        {
            // The character travels in wParam. ProcessKeyMessage is protected, so reflection calls
            // it, and DoEvents then lets the focus change take effect.
            var m = Message.Create(field.Handle, 0x0102, (IntPtr)key, IntPtr.Zero);
            var args = new object[] { m };
            typeof(Control).GetMethod("ProcessKeyMessage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(field, args);
            Application.DoEvents();
        }

        [Fact]
        public void Sair_ClosesTheProgram()
        {
            using (var w = new MainWindow())
            {
                // Sair closes and disposes the main form.
                w.Click("butSair");
                Assert.True(w.Form.IsDisposed);
            }
        }
    }
}
