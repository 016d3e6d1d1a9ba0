/*
 * Plain text sink; SimpleLogger filters and formats before calling Write.
 */
namespace MelriVik.Libraries.Logger
{
    public interface ISimpleLogAdapter
    {
        void Write(string message);
    }
}
