/*
 * Draws tab captions itself so their & mnemonic letters appear underlined, and lets Alt plus that
 * letter on the containing form switch tabs. Handle creation or a parent change starts a 10 ms
 * timer. Once a handle exists, its tick finds the parent form, moves the KeyDown hook to that form
 * and switches to owner drawing. In design mode the tick keeps normal drawing and leaves the timer
 * running.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarvoVik
{
    public class eTabControl : TabControl
    {
        private Timer mTmrHwnd;
        private Form mFParent = null;

        /// <summary>
        /// The form found by the timer tick; null until that tick has run outside design mode.
        /// </summary>
        public Form ParentForm
        {
            get
            {
                return mFParent;
            }
        }

        #region "Inicializações do Controle"

        public eTabControl()
        {
            this.ParentChanged += new EventHandler(eTabControl_ParentChanged);
            this.HandleCreated += new EventHandler(eTabControl_HandleCreated);
            mTmrHwnd = new Timer();
            mTmrHwnd.Interval = 10;
            mTmrHwnd.Tick += new EventHandler(mTmrHwnd_Tick);
        }

        private void mTmrHwnd_Tick(object sender, EventArgs e)
        {
            if (this.IsHandleCreated)
            {
                if (!this.DesignMode)
                {
                    mTmrHwnd.Stop();
                    // The hook is removed from the previous form before attaching to the new one,
                    // and DrawItem is removed before it is added. As a result, repeated ticks
                    // after parent changes leave one handler of each.
                    if (mFParent != null)
                        mFParent.KeyDown -= new KeyEventHandler(mFParent_KeyDown);
                    mFParent = MainMod.getControlParentForm(this);
                    mFParent.KeyDown += new KeyEventHandler(mFParent_KeyDown);
                    DrawMode = TabDrawMode.OwnerDrawFixed;
                    DrawItem -= new DrawItemEventHandler(eTabControl_DrawItem);
                    DrawItem += new DrawItemEventHandler(eTabControl_DrawItem);
                }
                else
                {
                    DrawMode = TabDrawMode.Normal;
                }
            }
        }

        private void eTabControl_HandleCreated(object sender, EventArgs e)
        {
            mTmrHwnd.Start();
        }

        private void eTabControl_ParentChanged(object sender, EventArgs e)
        {
            if (!this.DesignMode)
            {
                mTmrHwnd.Start();
            }
        }

        #endregion

        private void mFParent_KeyDown(object sender, KeyEventArgs e)
        {
            // s1[i] holds the uppercased character after the first & in tab i's caption, or null
            // when there is none or the & is last. For example, "&Data" gives "D".
            string[] s1 = new string[TabCount];
            for (int i = 0; i < TabCount; i++)
            {
                string s = TabPages[i].Text;
                int n = s.IndexOf("&");
                if (n >= 0 && n + 1 < s.Length)
                {
                    s1[i] = s.Substring(n + 1, 1).ToUpper();
                }
            }

            if (e.Alt)
            {
                string s2 = MainMod.getKeyCharFromKey(e).ToString().ToUpper();
                // Only Alt without Shift is handled. The first tab whose letter matches wins, and
                // the keystroke is consumed so it goes no further.
                if (!e.Shift)
                {
                    for (int i = 0; i < s1.Length; i++)
                    {
                        if (s1[i] == null)
                            continue;
                        if (s1[i].Equals(s2))
                        {
                            SelectedTab = TabPages[i];
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                            break;
                        }
                    }
                }
            }
        }

        private void eTabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (!this.DesignMode)
            {
                try
                {
                    Graphics g = e.Graphics;
                    // Get the item from the collection.
                    StringFormat sf = new StringFormat();
                    sf.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Show;
                    sf.FormatFlags = StringFormatFlags.NoWrap;
                    // The caption is drawn 4 pixels down inside the tab rectangle, padded with a
                    // space on each side and kept on one line; drawing errors are swallowed.
                    Rectangle tabRect = GetTabRect(e.Index);
                    tabRect.Y = tabRect.Y + 4;
                    g.DrawString($" {TabPages[e.Index].Text} ", this.Font, SystemBrushes.WindowText, tabRect, sf);
                    sf.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
