/*
 * Builds a dependency graph of installed packages and returns them in dependency order. A caller
 * adds root package contexts through Add, which walks each package's installed dependencies by
 * looking them up in the package registry. ResolveDependencyGraph hands ordering to the graph, so
 * only packages added before that call are ordered.
 */
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Packages;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    public class PackageDependencyGraphClient
    {
        private readonly PackageRegistry _packageRegistry;
        private readonly DependencyGraph<PackageContext> _graph = new DependencyGraph<PackageContext>();

        public PackageDependencyGraphClient(PackageRegistry packageRegistry)
        {
            _packageRegistry = packageRegistry;
        }

        /// <summary>
        /// Adds the package under its dependency key, then recurses into its installed
        /// dependencies. A node the graph already held only gains the new dependent, which stops
        /// the recursion on repeated or cyclic dependencies.
        /// </summary>
        public void Add(PackageContext packageContext, Node<PackageContext> dependantNode = null)
        {
            var key = packageContext.Package.GetDependencyKey();
            var alreadyAdded = _graph.Exists(key);
            var currentNode = _graph.Add(key, dependantNode, packageContext, null, false);

            if (alreadyAdded) return;

            foreach (var dependency in GetDependencies(packageContext))
            {
                Add(dependency, currentNode);
            }
        }

        /// <summary>
        /// Yields the installed copy of each dependency that does more than restrict a version,
        /// looked up under the dependent's instance name. A dependency not installed for that
        /// instance is skipped, so neither it nor its own dependencies enter the graph.
        /// </summary>
        private IEnumerable<PackageContext> GetDependencies(PackageContext packageContext)
        {
            foreach (var dep in packageContext.Package.Dependencies.Where(d => !d.OnlyRestrictVersion))
            {
                var installedDep = _packageRegistry.GetInstalled(dep.PackageId, packageContext.Package.InstanceName);
                if (installedDep != null)
                {
                    yield return installedDep;
                }
            }
        }

        /// <summary>
        /// Lists every added package, each placed according to its dependents as the graph orders
        /// them.
        /// </summary>
        public IEnumerable<PackageContext> ResolveDependencyGraph()
        {
            return _graph.ResolveDependencyOrder();
        }
    }
}
