/*
 * Keeps the last value passed to SetValue and returns that same object from GetValue.
 */
namespace MelriVik.Modules.Forms.Widgets
{
    public class HiddenWidget : Widget
    {
        private object _object;

        public override object GetValue()
        {
            return _object;
        }

        public override void SetValue(object obj)
        {
            _object = obj;
        }
    }
}
