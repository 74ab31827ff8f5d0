/*
 * Offers a drop-down list whose entries are defined by a single key:text;key:text string and are
 * selected and reported by key. Setting Lista parses that string into two parallel lists, aChaves
 * and aTextos, loads the texts as items and selects the first key. Chave reads or sets the
 * selection by key. onSelClick carries the selected key whenever the index changes, and also when
 * Chave is set to the entry already selected.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GarvoVik
{
    public class eCombo : ComboBox
    {
        private List<string> aChaves;
        private List<string> aTextos;
        private System.ComponentModel.IContainer components = null;

        #region Eventos
        public delegate void onSelClickEventHandler(object Sender, string Chave);
        public event onSelClickEventHandler onSelClick;

        #endregion

        #region Construtor

        public eCombo()
        {
            InitializeComponent();
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        #endregion

        #region GetSet props

        private string mLista = "";
        public string Lista
        {
            get
            {
                return mLista;
            }
            set
            {
                mLista = value;
                initCombo();
            }
        }

        private void initCombo()
        {
            try
            {
                aChaves = new List<string>();
                aTextos = new List<string>();
                // Example: "A:Alpha;;B:Beta" gives keys [A, B] and texts [Alpha, Beta]. Blank
                // entries are skipped and anything after a second colon is ignored. An entry
                // without a colon throws at s[1], and the catch leaves Items unchanged.
                string[] items = mLista.Split(new char[] { ';' });
                int i;
                string[] s;
                for (i = 0; i < items.Length; i++)
                {
                    if (items[i].Trim().Length != 0)
                    {
                        s = items[i].Split(new char[] { ':' });
                        aChaves.Add(s[0]);
                        aTextos.Add(s[1]);
                    }
                }

                Items.Clear();
                Items.AddRange(aTextos.ToArray());
                Chave = aChaves[0];
            }
            catch
            {
            }
        }

        public string Chave
        {
            set
            {
                int n = -1;
                if (aChaves != null)
                {
                    for (int i = 0; i < aChaves.Count; i++)
                    {
                        // Matching ignores case and surrounding spaces; an unknown key leaves the
                        // selection as it is.
                        if (aChaves[i].Trim().ToLower().Equals(value.Trim().ToLower()))
                        {
                            n = i;
                            break;
                        }
                    }
                }
                if (n >= 0)
                {
                    try
                    {
                        // Assigning the current index raises no SelectedIndexChanged, so the event
                        // is raised here by hand to report the key anyway.
                        bool same = SelectedIndex == n;
                        SelectedIndex = n;
                        if (same && onSelClick != null)
                        {
                            onSelClick(this, aChaves[n]);
                        }

                    }
                    catch
                    {
                    }
                }
            }
            get
            {
                string sChave = "";
                if (aChaves != null)
                {
                    if (aChaves.Count > 0)
                    {
                        // Needs a selection whenever keys are loaded, since SelectedIndex must be
                        // a valid position in aChaves.
                        sChave = aChaves[SelectedIndex];
                    }
                }
                return sChave;
            }
        }

        public string Texto
        {
            get
            {
                return this.Text;
            }
        }

        #endregion

        #region Lançamento de Eventos

        private void eCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An index of -1 is not reported, so handlers always receive a key from aChaves.
            if (onSelClick != null && SelectedIndex >= 0)
            {
                onSelClick(this, aChaves[SelectedIndex]);
            }
        }

        #endregion

        #region acertos do Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires SelectedIndexChanged to the handler that raises onSelClick; without it, only Chave
        /// assignments to the current entry would report a key.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.SelectedIndexChanged += new EventHandler(eCombo_SelectedIndexChanged);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
