/*
 * Writes each finished line to standard output; Log uses it as the default sink.
 */
using System;

namespace MelriVik.Libraries.Logger
{
    public class SimpleConsoleAdapter : ISimpleLogAdapter
    {
        public void Write(string message)
        {
            Console.WriteLine(message);
        }
    }
}
