/*
 * Signals invalid manifest content, such as a file destination outside the output directory.
 */
using System;

namespace MelriVik.GoCurrent.Common.Exceptions
{
    public class ManifestValidationError : GoCurrentException
    {
        public ManifestValidationError(string message) : base(message) { }
        public ManifestValidationError(string message, Exception inner) : base(message, inner) { }
    }
}
