/*
 * Pairs an installer Guid with its name.
 */
using System;

namespace MelriVik.GoCurrent.Common.Models
{
    public class Installer
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }
    }
}
