/*
 * Pairs an account Guid with its name.
 */
using System;

namespace MelriVik.GoCurrent.Common.Models
{
    public class Account
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }
    }
}
