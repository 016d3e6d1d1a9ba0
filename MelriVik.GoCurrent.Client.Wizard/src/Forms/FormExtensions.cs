/*
 * Attaches a string id to a Form through one static map shared by all forms; setting again
 * overwrites, and reading an unset form throws KeyNotFoundException.
 */
using System.Collections.Generic;
using MelriVik.Modules.Forms;

namespace MelriVik.GoCurrent.Client.Wizard.Forms
{
    public static class FormExtensions
    {
        private static readonly Dictionary<Form, string> _data = new Dictionary<Form, string>();
        
        public static void SetId(this Form form, string id) => _data[form] = id;
        public static string GetId(this Form form) => _data[form];
    }
}
