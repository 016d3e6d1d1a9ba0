/*
 * Carries one settable parameter: its key, description, default and manual values, widget,
 * Required and Hidden flags, a hint, and Labels and Values arrays.
 */
using MelriVik.GoCurrent.Common.Enums;

namespace MelriVik.GoCurrent.Common.Messages
{
    public class ParameterDto
    {
        public string Description { get; set; }
        public string Key { get; set; }
        public string DefaultValue { get; set; }
        public string ManualValue { get; set; }
        public WidgetEnum Widget { get; set; }
        public bool Required { get; set; }
        public bool Hidden { get; set; }
        public string Hint { get; set; }
        public string[] Labels { get; set; }
        public string[] Values { get; set; }
    }
}
