/*
 * Exercises three custom controls, each hosted in a shown Form so that window handles exist.
 * eListView keeps a raw value behind each formatted cell and finds rows by key. eCombo maps a
 * key:text list to its items and raises onSelClick with the chosen key. eTabControl selects a tab
 * when Alt is pressed with the letter that & marks in the tab title.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GarvoVik.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// Adds the control to a new form, shows it and pumps the message loop once, so the control
        /// has a handle and a parent before the test touches it. The caller disposes the returned
        /// form.
        /// </summary>
        private static Form Show(Control control)
        {
            var form = new Form();
            form.Controls.Add(control);
            form.Show();
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void eListView_KeepsTheRawValueBehindTheFormattedText()
        {
            // The formatting checks below depend on pt-PT, with its decimal comma. The previous
            // culture is put back once the form is closed.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-PT");
            var lvw = new eListView();
            using (Form form = Show(lvw))
            {
                // AppendColumn takes a key, header, width, alignment, column type, decimal digits
                // and a format string. The format string is a date pattern for colDateTime and a
                // key:text list ended by ; for colDefValues.
                lvw.AppendColumn("Nome", "Nome", 100, HorizontalAlignment.Left, ColumnType.colString, 0, "");
                lvw.AppendColumn("Valor", "Valor", 80, HorizontalAlignment.Right, ColumnType.colValor, 2, "");
                lvw.AppendColumn("Qtd", "Qtd", 80, HorizontalAlignment.Right, ColumnType.colValor, 0, "");
                lvw.AppendColumn("Data", "Data", 80, HorizontalAlignment.Left, ColumnType.colDateTime, 0, "dd-MM-yyyy");
                lvw.AppendColumn("Estado", "Estado", 80, HorizontalAlignment.Left, ColumnType.colDefValues, 0, "A:Activo;I:Inactivo;");
                // AddNewItem takes the row's key and returns its index. The key is matched
                // regardless of case, as the lowercase "k1" below shows.
                int first = lvw.AddNewItem("K1");
                int second = lvw.AddNewItem("K2");
                lvw.setColumnValue(first, "Nome", "Ana");
                lvw.setColumnValue(first, "Valor", 1234.5);
                lvw.setColumnValue(first, "Qtd", "12");
                lvw.setColumnValue(first, "Data", new DateTime(2026, 12, 10, 15, 30, 0));
                lvw.setColumnValue("k1", "Estado", "I");

                Assert.Equal("Ana", lvw.Items[first].Text);
                string group = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
                // With 2 digits, the raw 1234.5 is shown as 1, the group separator, then 234,50,
                // and it comes back raw as the decimal 1234.5m. With 0 digits, the string "12"
                // comes back as the int 12.
                Assert.Equal("1" + group + "234,50", lvw.getColumnValue(first, "Valor", true));
                Assert.Equal(1234.5m, lvw.getColumnValue(first, "Valor", false));
                Assert.Equal(12, lvw.getColumnValue(first, "Qtd", false));
                // The date is shown through its pattern, while the raw value still keeps 15:30.
                // Estado shows Inactivo for the stored key I.
                Assert.Equal("10-12-2026", lvw.getColumnValue(first, "Data", true));
                Assert.Equal(new DateTime(2026, 12, 10, 15, 30, 0), lvw.getColumnValue(first, "Data", false));
                Assert.Equal("Inactivo", lvw.getColumnValue(first, "Estado", true));
                Assert.Equal("I", lvw.getColumnValue(first, "Estado", false));

                Assert.Equal(second, lvw.getItemIndex("K2"));
                Assert.Equal(-1, lvw.getItemIndex("K3"));
                lvw.setSelectedItem("K2");
                Assert.Equal(new[] { second }, lvw.SelectedIndices.Cast<int>());
                // Index -1 means the selected row, here K2 after setSelectedItem, and the
                // column-only getColumnValue reads that same row. The Nome column is the item's
                // own Text.
                lvw.setColumnValue(-1, "Nome", "Rui");
                Assert.Equal("Rui", lvw.Items[second].Text);
                Assert.Equal("Rui", lvw.getColumnValue("Nome", true));

                // setItemIcon stores the bitmap in SmallImageList under the row's key and points
                // the item's ImageKey at it.
                lvw.setItemIcon("K2", new Bitmap(16, 16));
                Assert.Equal("K2", lvw.Items[second].ImageKey);
                Assert.True(lvw.SmallImageList.Images.ContainsKey("K2"));
            }
            Thread.CurrentThread.CurrentCulture = culture;
        }

        [Fact]
        public void eCombo_SelectsByKeyAndReportsTheKey()
        {
            var combo = new eCombo();
            using (Show(combo))
            {
                var keys = new List<string>();
                combo.onSelClick += (sender, key) => keys.Add(key);
                // Lista takes key:text pairs, each ended by ;. The items hold only the texts, and
                // the first one becomes selected, so Chave reads 1.
                combo.Lista = "1:Um;2:Dois;3:Três;";
                Assert.Equal(new object[] { "Um", "Dois", "Três" }, combo.Items.Cast<object>());
                Assert.Equal("1", combo.Chave);

                combo.Chave = "3";
                Assert.Equal("Três", combo.Texto);
                Assert.Equal("3", combo.Chave);
                // Setting Chave to a known key selects its text and raises onSelClick with that
                // key.
                Assert.Equal("3", keys[keys.Count - 1]);

                combo.Chave = "9";
                // An unknown key leaves the selection where it was.
                Assert.Equal("3", combo.Chave);

                int fired = keys.Count;
                combo.SelectedIndex = -1;   // no selection: no key to report
                Assert.Equal(fired, keys.Count);
            }
        }

        [Fact]
        public void eTabControl_AltAndTheMarkedLetterSelectsTheTab()
        {
            var tabs = new eTabControl();
            tabs.TabPages.Add("&Um");
            tabs.TabPages.Add("&Dois");
            using (Form form = Show(tabs))
            {
                // Polls up to 200 times, 10 ms apart, until ParentForm is set.
                for (int i = 0; i < 200 && tabs.ParentForm == null; i++)
                {
                    Thread.Sleep(10);
                    Application.DoEvents();
                }
                Assert.Same(form, tabs.ParentForm);
                Assert.Equal(2, tabs.TabCount);
                // eTabControl switches itself to owner drawing.
                Assert.Equal(TabDrawMode.OwnerDrawFixed, tabs.DrawMode);

                // OnKeyDown is protected, so reflection calls it on the form. Alt+D picks Dois, a
                // plain U changes nothing, and Alt+U picks Um.
                var keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
                keyDown.Invoke(form, new object[] { new KeyEventArgs(Keys.D | Keys.Alt) });
                Assert.Equal(1, tabs.SelectedIndex);
                keyDown.Invoke(form, new object[] { new KeyEventArgs(Keys.U) });
                Assert.Equal(1, tabs.SelectedIndex);
                keyDown.Invoke(form, new object[] { new KeyEventArgs(Keys.U | Keys.Alt) });
                Assert.Equal(0, tabs.SelectedIndex);
            }
        }
    }
}
