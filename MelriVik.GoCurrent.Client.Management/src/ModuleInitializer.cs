using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;

namespace MelriVik.GoCurrent.Client.Management
{
    /// <summary>
    /// Runs once when PowerShell imports the module, before any cmdlet in it executes.
    /// </summary>
    public class ModuleInitializer : IModuleAssemblyInitializer
    {
        public void OnImport()
        {
            string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";

            // Assemblies that exist in multiple version in the same powershell environment
            string[] redirectNames =
            [
                "System.Memory",
                "System.Runtime.CompilerServices.Unsafe",
                "System.Diagnostics.DiagnosticSource",
                "System.Threading.Tasks.Extensions",
                "System.Buffers",
                "Microsoft.IdentityModel.Abstractions",
                "System.Text.Json",
                "System.Text.Encodings.Web",
                "Microsoft.Bcl.AsyncInterfaces"
            ];

            Dictionary<string, Assembly> loaded = [];

            // Other modules in the same session may already hold different versions of these
            // assemblies, so requests for them are answered with the copies shipped next to this
            // module.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                // The trailing comma stops "System.Text.Json" from also matching names such as
                // "System.Text.Json.Something".
                string? matched = redirectNames.FirstOrDefault(n => e.Name.StartsWith(n + ","));
                if (matched != null)
                {
                    // Each redirected assembly is loaded at most once per session; later requests
                    // for any version reuse the same instance. Runspaces may ask at the same time.
                    lock (loaded)
                    {
                        if (!loaded.ContainsKey(matched))
                        {
                            loaded[matched] = Assembly.LoadFrom(Path.Combine(assemblyPath, matched + ".dll"));
                        }

                        return loaded[matched];
                    }
                }

                // Regular lookup fallback
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.FullName == e.Name)
                    {
                        return assembly;
                    }
                }

                // Returning null lets the runtime report its usual load failure.
                return null;
            };
        }
    }
}
