/*
 * Adds a Browse button to an AutoCompleteWidget; the button opens a file dialog and stores the
 * chosen path, made relative to the shared RelativeDirectory when the path contains it. m_save,
 * set by SaveFileWidget, switches between an open and a save dialog. In both cases the widget
 * reports a user change after storing the path.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelriVik.Modules.Forms.Winforms.Widgets
{
    /// <summary>
    ///     This widget allows the user to select a file in a directory in the computer.
    /// </summary>
    public class OpenFileWidget : AutoCompleteWidget
    {
        /// <summary>
        /// When true, a SaveFileDialog is used instead of an OpenFileDialog.
        /// </summary>
        protected bool m_save;
        /// <summary>
        /// The filter to use to display only the desired file types (i.e: Excel spreadsheets - *.xls)
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// The relative directory in which the user can browse the file.
        /// Defaults to current executing assembly directory.
        /// </summary>
        public static string RelativeDirectory { get; set; }
        /// <summary>
        ///     Constructor
        /// </summary>
        public OpenFileWidget()
        {
            // The directory is static, so the first widget built sets it for every later file
            // widget unless code assigns it beforehand.
            if (string.IsNullOrEmpty(RelativeDirectory))
                RelativeDirectory = Helpers.GetCurrentAssemblyDirectory();

            Filter = "All files (*.*)|*.*";
            Panel.MinimumSize = new Size(30, 25);
            // Field initializers run before this body even though m_browse is declared below, so
            // the button already exists here; its Left dock is replaced by Right.
            m_browse.Dock = DockStyle.Right;
            Panel.Controls.Add(m_browse);

            m_browse.Click += m_browse_Click;
        }

        private readonly Button m_browse = new Button
        {
            Text = "Browse",
            Dock = DockStyle.Left
        };

        private void m_browse_Click(object sender, EventArgs e)
        {
            if (!m_save)
            {
                var dialog = new OpenFileDialog();
                dialog.Filter = Filter;
                if (dialog.ShowDialog() == DialogResult.OK)
                    if (dialog.CheckFileExists)
                        try
                        {
                            // The test is a plain substring match on the full path; if
                            // Helpers.GetRelativePath throws, the absolute path is stored instead.
                            if (dialog.FileName.Contains(RelativeDirectory))
                                SetValue(Helpers.GetRelativePath(RelativeDirectory, dialog.FileName));
                            else
                                SetValue(dialog.FileName);
                        }
                        catch (Exception)
                        {
                            SetValue(dialog.FileName);
                        }
                        finally
                        {
                            // Runs after every accepted dialog, whether the relative or the
                            // absolute path was stored.
                            OnValueChangedByUser(null);
                        }

            }
            else
            {
                // The save dialog skips the CheckFileExists test and otherwise applies the same
                // relative-path rule.
                var dialog = new SaveFileDialog();
                dialog.Filter = Filter;
                if (dialog.ShowDialog() == DialogResult.OK)
                    try
                    {
                        if (dialog.FileName.Contains(RelativeDirectory))
                            SetValue(Helpers.GetRelativePath(RelativeDirectory, dialog.FileName));
                        else
                            SetValue(dialog.FileName);
                    }
                    catch (Exception)
                    {
                        SetValue(dialog.FileName);
                    }
                    finally
                    {
                        OnValueChangedByUser(null);
                    }
            }
        }
    }
}
