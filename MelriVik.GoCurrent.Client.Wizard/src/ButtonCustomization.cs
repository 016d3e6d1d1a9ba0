/*
 * Holds one page's settings that ButtonService applies to the wizard's next, alternate, back and
 * close buttons; back, close and wizard mode start enabled, the alternate button hidden.
 */
namespace MelriVik.GoCurrent.Client.Wizard
{
    public class ButtonCustomization
    {
        public ButtonActionEnum ButtonAction { get; set; }
        public ButtonActionEnum AltAction { get; set; }
        public string Text { get; set; }
        public string AltText { get; set; }
        public string BackText { get; set; }
        public bool CanBack { get; set; } = true;
        public bool CanClose { get; set; } = true;
        public bool CanAlt { get; set; }
        public bool WizardMode { get; set; } = true;
    }
}
