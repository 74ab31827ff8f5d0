/*
 * Wraps a details-view ListView whose columns are registered by name, each with a display type,
 * and whose cells are read and written by column name. AppendColumn stores a ListViewColumn in
 * cols and adds the header. AddNewItem then builds an item with one visible subitem per non-first
 * column, plus a hidden "_value" subitem for each non-string column. setColumnValue writes
 * formatted text to the visible cell and a raw form to the hidden one, and getColumnValue turns
 * that raw form back into a typed value. Selection requests that do not take are retried once
 * visibility changes, and per-item icons live in a lazily created ImageList.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System;
using System.Drawing;

namespace GarvoVik
{
    public class eListView : ListView
    {
        /// <summary>
        /// Column definitions keyed by trimmed, lowercased name. Dictionary.Add throws on a
        /// duplicate, so each column name can be appended only once. AddNewItem walks this
        /// dictionary in enumeration order to lay out subitems.
        /// </summary>
        private Dictionary<string, ListViewColumn> cols;
        private ImageList mSmallIcons = null;
        /// <summary>
        /// Set by setSelectedItem when items exist but no selection stuck; the VisibleChanged
        /// handler then retries with mSelectedIndexToChange.
        /// </summary>
        private bool mChangeSelectedItems = false;
        private int mSelectedIndexToChange = -1;
        private System.ComponentModel.IContainer components = null;

        #region "Init do grid"

        public eListView()
        {
            // This call is required by the Windows Form Designer.
            InitializeComponent();

            // Add any initialization after the InitializeComponent() call
            cols = new Dictionary<string, ListViewColumn>();
            // Details view with full-row selection, and HideSelection off so the selected row
            // stays highlighted when the control loses focus.
            View = View.Details;
            FullRowSelect = true;
            HideSelection = false;

            this.VisibleChanged += new EventHandler(eListView_VisibleChanged);
        }

        private void eListView_VisibleChanged(object sender, EventArgs e)
        {
            if (mChangeSelectedItems)
            {
                // The flag is cleared before the retry so that setSelectedItem can set it again if
                // the selection still fails; exceptions from the retry are swallowed.
                mChangeSelectedItems = false;
                try
                {
                    setSelectedItem(mSelectedIndexToChange);
                }
                catch
                {

                }
            }
        }

        public void AppendColumn(string Name, string Caption, int colSize,
        HorizontalAlignment colAlign, ColumnType colType,
        int colNumDec, string colFormatString)
        {
            AppendColumn(Name, Caption, colSize, colAlign, colType, colNumDec, colFormatString, false);
        }

        /// <summary>
        /// The column keeps Name trimmed for subitem names but is keyed in cols by its lowercased
        /// form, so later lookups by column name ignore case and surrounding spaces. Columns.Add
        /// returns the header position, which is stored as colColumnHeaderIndex. Position 0 is the
        /// first column and is shown in the item's own Text.
        /// </summary>
        public void AppendColumn(string Name, string Caption, int colSize,
            HorizontalAlignment colAlign, ColumnType colType,
            int colNumDec, string colFormatString, bool isKeyField)
        {
            ListViewColumn c = new ListViewColumn();
            c.colName = Name.Trim();
            c.colCaption = Caption;
            c.colSize = colSize;
            c.colFormat = colFormatString;
            c.colType = colType;
            c.colNumDec = colNumDec;
            c.isKeyField = isKeyField;
            cols.Add(Name.ToLower().Trim(), c);

            // insert the column header into the listview
            ColumnHeader h = new ColumnHeader();
            h.Name = c.colName;
            h.Text = Caption;
            h.Width = colSize;
            h.TextAlign = colAlign;
            c.colColumnHeaderIndex = Columns.Add(h);
        }

        public int AddNewItem()
        {
            return AddNewItem("");
        }

        public int AddNewItem(string Key)
        {
            SelectedItems.Clear();
            ListViewItem li = new ListViewItem();
            // The key is lowercased and trimmed to match getItemIndex. An empty key leaves the
            // item without a Name, so it can only be reached by index.
            Key = Key.Trim().ToLower();
            if (Key.Length != 0)
            {
                li.Name = Key;
            }

            // 1ºCiclo -> colColumnHeaderIndex diferente de Zero - Campos Normais
            foreach (ListViewColumn c in cols.Values)
            {
                // A new ListViewItem already holds subitem 0 for its Text, so only columns at
                // header positions other than 0 get a visible subitem. These subitems follow cols
                // enumeration order and line up with the headers only while that order matches the
                // append order.
                if (c.colColumnHeaderIndex != 0)
                {
                    ListViewItem.ListViewSubItem vsi = new ListViewItem.ListViewSubItem();
                    vsi.Name = c.colName;
                    li.SubItems.Add(vsi);
                }
            }

            // 2ºCiclo -> Valores na Coluna ou Colunas que suportam valores
            // extra para apresentar dados na visualização e guardar os dados originais
            foreach (ListViewColumn c in cols.Values)
            {
                // Hidden subitems are appended after all visible ones, one per non-string column,
                // so they sit past the last header and are not displayed. Example: columns Name
                // (string), Date and Total give subitems [Text, Date, Total, Date_value,
                // Total_value].
                if (c.colType != ColumnType.colString)
                {
                    ListViewItem.ListViewSubItem vsi = new ListViewItem.ListViewSubItem();
                    vsi.Name = $"{c.colName}_value";
                    li.SubItems.Add(vsi);
                }
            }

            // insert the list item into the listview
            li = Items.Add(li);
            // The new item becomes the only selected item, since selection was cleared above, and
            // it is checked. The returned index is what the int overloads expect.
            li.Selected = true;
            li.Checked = true;
            return li.Index;
        }

        public void setColumnValue(string Key, string ColumnName, object value)
        {
            // An unknown key yields -1 here and the write is skipped; passing -1 directly to the
            // int overload would instead target the selected item.
            int idx = getItemIndex(Key);
            if (idx >= 0)
                setColumnValue(idx, ColumnName, value);
        }

        public void setColumnValue(int itemIndex, string ColumnName, object value)
        {
            ListViewItem li = null;
            // A negative index means the first selected item, and with nothing selected
            // SelectedItems[0] throws. An unknown column name throws from the cols lookup.
            if (itemIndex < 0)
            {
                li = SelectedItems[0];
            }
            else
            {
                li = Items[itemIndex];
            }

            string fieldName = ColumnName.Trim().ToLower();
            ListViewColumn c = cols[fieldName];
            string fieldValueText = "";
            string fieldValueAux = "";

            if (c.colType != ColumnType.colString)
            {
                if (c.colType == ColumnType.colDateTime)
                {
                    // Dates are shown in the column's format but stored as yyyy-MM-ddTHH:mm:ss, a
                    // culture-independent form that getColumnValue parses back with drdatetime.
                    DateTime d = MainMod.drdatetime(value);
                    fieldValueText = d.ToString(c.colFormat);
                    fieldValueAux = d.ToString("yyyy-MM-ddTHH:mm:ss");
                }
                else if (c.colType == ColumnType.colValor)
                {
                    // For amounts, the visible text comes from FDNum with colNumDec decimals. The
                    // stored text comes from FDNum1 and then AlteraSepValorParaPonto, and
                    // getColumnValue reads it back with drint or drdecimal.
                    decimal d = MainMod.drdecimal(value);
                    fieldValueText = MainMod.FDNum((double)d, c.colNumDec);
                    fieldValueAux = MainMod.FDNum1((double)d, c.colNumDec);
                    fieldValueAux = MainMod.AlteraSepValorParaPonto(fieldValueAux);
                }
                else if (c.colType == ColumnType.colDefValues)
                {
                    // For coded values, the visible text is what eselChave returns for the raw
                    // value and colFormat, and the raw value itself is kept in the hidden subitem.
                    fieldValueText = MainMod.eselChave(value.ToString(), c.colFormat);
                    fieldValueAux = value.ToString();
                }
            }
            else
            {
                fieldValueText = value.ToString();
                fieldValueAux = value.ToString();
            }
            // Header position 0 writes the item's own Text; every other column writes the visible
            // subitem named after the column.
            if (c.colColumnHeaderIndex == 0)
            {
                li.Text = fieldValueText;
            }
            else
            {
                li.SubItems[c.colName].Text = fieldValueText;
            }
            if (c.colType != ColumnType.colString)
            {
                li.SubItems[$"{c.colName}_value"].Text = fieldValueAux;
            }
        }

        public object getColumnValue(string ColumnName, bool ReturnTextValue)
        {
            return getColumnValue(-1, ColumnName, ReturnTextValue);
        }

        public object getColumnValue(int itemIndex, string ColumnName, bool ReturnTextValue)
        {
            ListViewItem li = null;
            if (itemIndex < 0)
            {
                li = SelectedItems[0];
            }
            else
            {
                li = Items[itemIndex];
            }

            string fieldName = ColumnName.Trim().ToLower();
            ListViewColumn c = cols[fieldName];
            string lvValueS = "";
            string lvValueAux = "";
            if (c.colColumnHeaderIndex == 0)
            {
                lvValueS = li.Text;
            }
            else
            {
                lvValueS = li.SubItems[c.colName].Text;
            }
            if (c.colType != ColumnType.colString)
            {
                lvValueAux = li.SubItems[$"{c.colName}_value"].Text;
            }
            // With ReturnTextValue set, the visible text is returned for every type. Otherwise a
            // coded column returns the stored raw string, a date column returns a DateTime, and an
            // amount column returns an int when colNumDec is 0 or a decimal when it is not. String
            // columns always return the visible text.
            if (c.colType != ColumnType.colString)
            {
                object oVal = null;
                if (c.colType == ColumnType.colDefValues)
                {
                    if (ReturnTextValue)
                    {
                        oVal = lvValueS;
                    }
                    else
                    {
                        oVal = lvValueAux;
                    }
                }
                else if (c.colType == ColumnType.colDateTime)
                {
                    if (ReturnTextValue)
                    {
                        oVal = lvValueS;
                    }
                    else
                    {
                        oVal = MainMod.drdatetime(lvValueAux);
                    }
                }
                else if (c.colType == ColumnType.colValor)
                {
                    if (ReturnTextValue)
                    {
                        oVal = lvValueS;
                    }
                    else
                    {
                        if (c.colNumDec == 0)
                        {
                            oVal = MainMod.drint(lvValueAux);
                        }
                        else
                        {
                            oVal = MainMod.drdecimal(lvValueAux);
                        }
                    }
                }
                return oVal;
            }
            else
            {
                return lvValueS;
            }
        }

        public int getItemIndex(string key)
        {
            int idx = -1;
            // Lowercased and trimmed the same way AddNewItem names items; the result is -1 when no
            // item has that name.
            key = key.ToLower().Trim();
            if (Items.ContainsKey(key))
            {
                idx = Items[key].Index;
            }

            return idx;
        }

        public void setSelectedItem(string key)
        {
            key = key.ToLower().Trim();
            int idx = 0;
            // When the key is not found, nothing changes, including the current selection.
            if (Items.ContainsKey(key))
            {
                idx = Items[key].Index;
                setSelectedItem(idx);
            }
        }

        public void setSelectedItem(int idx)
        {
            // Errors from selecting and from scrolling, such as an index outside the list, are
            // swallowed separately, so a failed select still lets the scroll attempt run.
            SelectedItems.Clear();
            try
            {
                Items[idx].Selected = true;
            }
            catch
            {
            }

            try
            {
                Items[idx].EnsureVisible();
            }
            catch
            {
            }
            Refresh();
            // If the list has items but nothing ended up selected, the index is remembered and the
            // VisibleChanged handler tries again once visibility changes.
            if (Items.Count>0)
            {
                if (SelectedItems.Count==0)
                {
                    mChangeSelectedItems = true;
                    mSelectedIndexToChange = idx;
                }
            }
        }

        public void setItemIcon(string key, Bitmap icon)
        {
            int idx = getItemIndex(key);
            setItemIcon_(idx, icon, key);
        }

        public void setImageIcon(int idx, Bitmap icon)
        {
            setItemIcon_(idx, icon, "");
        }

        private void setItemIcon_(int idx, Bitmap icon, string Key)
        {
            // With exactly one item, the image list is replaced by a new one, so icons from
            // earlier contents are dropped when the list restarts from a single row.
            if (Items.Count == 1)
            {
                SmallImageList = null;
            }
            if (SmallImageList == null)
            {
                mSmallIcons = new ImageList();
                SmallImageList = mSmallIcons;
            }

            string newKey = "";
            if (Key.Trim().Length == 0)
            {
                // Without a key, the image key is K plus the index; for example, index 3 gives K3.
                // Any image under that key is removed first, so repeated calls replace the icon
                // instead of adding a second one.
                newKey = $"K{idx}";
            }
            else
            {
                newKey = Key;
            }
            try
            {
                mSmallIcons.Images.RemoveByKey(newKey);
            }
            catch
            {
            }
            mSmallIcons.Images.Add(key: newKey, image: icon);
            ListViewItem it = Items[idx];
            it.ImageKey = newKey;
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Name = "eListView";
            this.Size = new Size(412, 228);
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Per-column settings kept by eListView; filled in AppendColumn and read by the value getters
    /// and setters.
    /// </summary>
    internal class ListViewColumn
    {
        public string colName = "";
        public string colCaption = "";
        public int colSize = 0;
        public string colGostForOrder = "";
        public string colFormat = "";
        public ColumnType colType = ColumnType.colString;
        public int colNumDec = 0;
        /// <summary>
        /// Header position returned by Columns.Add. 0 means the value lives in the item's Text
        /// rather than in a named subitem.
        /// </summary>
        public int colColumnHeaderIndex = 0;
        public bool isKeyField = false;
    }
}
