/*
 * Defines a form with a single drop-down for choosing the update strategy as text.
 */
using System.Collections.Generic;
using MelriVik.Modules.Forms;
using MelriVik.Modules.Forms.Wpf.Widgets;

namespace MelriVik.GoCurrent.Client.Wizard.InstallOptionsView
{
    public class UpdateStrategyForm : Form
    {
        public Field<DropDownWidget, string> UpdateStrategy { get; set; }

        public UpdateStrategyForm()
        {
            List<string> optionsList = new List<string> { "Default", "Automatic" };
            // Only these two strings are offered; the overview page later parses the view model's
            // UpdateStrategy text with Enum.Parse.
            UpdateStrategy = AddField(new Field<DropDownWidget, string>("UpdateStrategy", "Update Strategy") { DataSource = optionsList });
        }
    }
}
