/*
 * Keeps a keyed graph of payload nodes linked by dependency edges and produces the payloads in an
 * order where each node comes after its non-restrictive dependencies. Callers build the graph with
 * Add, which creates or reuses a node, links it to the given dependent and can record a removal
 * callback. RenameKey, Revert, Substitute and RemoveDependencies then rewrite or prune the graph,
 * and a dependency left with no dependents is dropped and its callback invoked. Each node gets a
 * creation priority, and a removed key's priority is cached so that re-adding or renaming to that
 * key restores its earlier position. ResolveDependencyOrder is lazy, so the order is produced only
 * as its result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Exceptions;

namespace MelriVik.GoCurrent.Common.Packages
{
    public class DependencyGraph<TType>
    {
        /// <summary>
        /// The next priority handed to a key never seen before; keys found in _cachedPriority reuse
        /// their stored value and do not advance this counter.
        /// </summary>
        private int _nextPriority;

        public bool Exists(string key)
        {
            return _lookup.ContainsKey(key);
        }

        /// <summary>
        /// Returns default(TType) for an unknown key, so a stored null or zero payload looks the
        /// same as a missing key.
        /// </summary>
        public TType Get(string key)
        {
            if (_lookup.ContainsKey(key))
            {
                return _lookup[key].Payload;
            }

            return default;
        }

        public Node<TType> GetNode(string key)
        {
            if (_lookup.ContainsKey(key))
            {
                return _lookup[key];
            }

            return null;
        }

        private readonly Dictionary<string, Node<TType>> _lookup = new Dictionary<string, Node<TType>>();
        /// <summary>
        /// Priorities of keys removed by Revert, RemoveDependencies or Substitute, so that the same
        /// key re-added through GetNodeOrCreate, or targeted by RenameKey, regains its old position
        /// instead of a new, later one.
        /// </summary>
        private readonly Dictionary<string, int> _cachedPriority = new Dictionary<string, int>();

        /// <summary>
        /// The callback is stored on the returned node under the dependent's key, and
        /// RemoveDependencies invokes it when that dependent releases this node; with restrictive
        /// set, the node does not list the dependent, so the link adds no ordering edge.
        /// </summary>
        public Node<TType> Add(string key, Node<TType> dependent, TType payload, Action<Node<TType>, Node<TType>> removeCallback, bool restrictive)
        {
            Node<TType> res = GetNodeOrCreate(key, dependent, payload, restrictive);
            if (removeCallback != null && dependent != null)
            {
                res.RemoveCallbacks[dependent.Key] = removeCallback;
            }

            return res;
        }

        /// <summary>
        /// Moves the node to newKey and takes newKey's cached priority only when it is lower; the
        /// old key's priority is not cached, and an existing node at newKey is replaced in the
        /// lookup.
        /// </summary>
        public void RenameKey(string key, string newKey)
        {
            if (_lookup.ContainsKey(key))
            {
                Node<TType> node = _lookup[key];
                if (_cachedPriority.ContainsKey(newKey) && _cachedPriority[newKey] < node.Priority)
                {
                    node.Priority = _cachedPriority[newKey];
                }
                _lookup[newKey] = node;
                _lookup.Remove(key);
                node.Key = newKey;
            }
        }

        /// <summary>
        /// Detaches a leaf node from its single dependent's DependsOn, caches the node's priority
        /// and drops it from the lookup; the dependent's Restrictive list is left unchanged.
        /// </summary>
        public void Revert(string key)
        {
            Node<TType> nodeToRevert = GetNode(key);
            if (nodeToRevert.Dependents.Count > 1 || nodeToRevert.DependsOn.Count > 0)
            {
                throw new InvalidProgramException("Can only revert node with none or one dependent and no dependencies.");
            }
            foreach (Node<TType> dependent in nodeToRevert.Dependents)
            {
                dependent.DependsOn.RemoveAll(d => d.Key == key);
            }

            _cachedPriority[key] = _lookup[key].Priority;
            _lookup.Remove(key);
        }

        /// <summary>
        /// Changes only the node's Dependents list; the dependent still lists the node in
        /// DependsOn.
        /// </summary>
        public void RevertDependent(string key, Node<TType> dependent)
        {
            Node<TType> nodeToRevert = GetNode(key);
            nodeToRevert.Dependents.Remove(dependent);
        }

        /// <summary>
        /// A dependency left with no dependents is pruned recursively, with its own dependencies
        /// first, then its priority is cached, its key removed and its callback called with
        /// (dependency, null); a dependency that is still shared gets (dependency, node) instead.
        /// Restrictive dependencies never listed this node, so they are pruned whenever they have
        /// no other dependents.
        /// </summary>
        public void RemoveDependencies(string key)
        {
            if (!_lookup.ContainsKey(key))
            {
                return;
            }

            Node<TType> node = _lookup[key];

            foreach (Node<TType> dependency in node.DependsOn)
            {
                dependency.Dependents.RemoveAll(d => d.Key == key);
                if (dependency.Dependents.Count == 0)
                {
                    RemoveDependencies(dependency.Key);
                    _cachedPriority[dependency.Key] = _lookup[dependency.Key].Priority;
                    _lookup.Remove(dependency.Key);
                    if (dependency.RemoveCallbacks.ContainsKey(key))
                    {
                        // Notify the last Dependent that it has been removed from this Dependency.
                        dependency.RemoveCallbacks[key](dependency, null);
                    }
                }
                else if (dependency.RemoveCallbacks.ContainsKey(key))
                {
                    // Notify other Dependents that they have been removed from this Dependency.
                    dependency.RemoveCallbacks[key](dependency, node);
                }
            }

            // Clearing both lists together keeps Restrictive a subset of DependsOn.
            node.DependsOn.Clear();
            node.Restrictive.Clear();
        }

        /// <summary>
        /// withKey must already be in the lookup, or the dictionary indexer throws
        /// KeyNotFoundException. Callbacks are copied over and overwrite any with the same
        /// dependent key, each dependent is rewired to the substitute, and the old node is then
        /// pruned and dropped with its priority cached.
        /// </summary>
        public void Substitute(string toSubstituteKey, string withKey)
        {
            if (!_lookup.ContainsKey(toSubstituteKey))
            {
                return;
            }

            Node<TType> toSubstituteNode = _lookup[toSubstituteKey];
            Node<TType> substituteNode = _lookup[withKey];

            foreach (string callbackKey in toSubstituteNode.RemoveCallbacks.Keys)
            {
                substituteNode.RemoveCallbacks[callbackKey] = toSubstituteNode.RemoveCallbacks[callbackKey];
            }

            foreach (Node<TType> dependent in toSubstituteNode.Dependents)
            {
                // Carries the restrictive marking over to the new key, so the dependent keeps
                // ignoring this link when ordering.
                if (dependent.Restrictive.Contains(toSubstituteKey))
                {
                    dependent.Restrictive.Add(withKey);
                    dependent.Restrictive.Remove(toSubstituteKey);
                }

                // Keep same priority by inserting at the same index:
                int index = dependent.DependsOn.IndexOf(toSubstituteNode);
                dependent.DependsOn.Remove(toSubstituteNode);
                dependent.DependsOn.Insert(index, substituteNode);

                substituteNode.Dependents.Add(dependent);
            }

            // Runs after the rewiring, so the old node's dependencies are released, and pruned
            // where it was their last dependent; callbacks keyed by toSubstituteKey fire here.
            RemoveDependencies(toSubstituteKey);
            _cachedPriority[toSubstituteKey] = _lookup[toSubstituteKey].Priority;
            _lookup.Remove(toSubstituteKey);
        }

        /// <summary>
        /// An existing node keeps its original payload and priority, and the payload passed in is
        /// used only on creation. Example: keys X and Y get priorities 0 and 1; if X is removed and
        /// re-added it gets 0 again, and _nextPriority stays 2.
        /// </summary>
        private Node<TType> GetNodeOrCreate(string key, Node<TType> dependent, TType payload, bool restrictive)
        {
            Node<TType> node;

            if (_lookup.ContainsKey(key))
            {
                node = _lookup[key];
            }
            else
            {
                int nodePriority = _nextPriority;
                if (_cachedPriority.ContainsKey(key))
                {
                    nodePriority = _cachedPriority[key];
                }
                else
                {
                    _nextPriority++;
                }

                node = new Node<TType>()
                {
                    Key = key,
                    Payload = payload,
                    Priority = nodePriority
                };

                _lookup[key] = node;
            }

            if (dependent != null)
            {
                // A restrictive link adds no back-edge, so ProcessNode never reaches the dependent
                // through this node.
                if (!restrictive && !node.Dependents.Contains(dependent))
                {
                    node.Dependents.Add(dependent);
                }
                // Restrictive is recorded only when the link is new, so a link first made
                // non-restrictive still counts for ordering.
                if (!dependent.DependsOn.Contains(node))
                {
                    dependent.DependsOn.Add(node);

                    if (restrictive)
                    {
                        dependent.Restrictive.Add(node.Key);
                    }
                }
            }

            return node;
        }

        /// <summary>
        /// Example: roots A (priority 0) and B (1), with C depending on both. A is yielded first
        /// and C is reached, but B is still pending, so C goes to the queue front and root B is
        /// processed at once, yielding B and then C. The queue entries left over are skipped as
        /// already yielded.
        /// </summary>
        public IEnumerable<TType> ResolveDependencyOrder()
        {
            // workQueue
            LinkedList<Node<TType>> workQueue = new LinkedList<Node<TType>>();
            // Holds the roots by key, so a blocked node can jump straight to a root dependency
            // that has not been yielded yet.
            Dictionary<string, Node<TType>> directQueue = new Dictionary<string, Node<TType>>();

            // alreadyYielded
            List<string> alreadyYielded = new List<string>();

            foreach (Node<TType> node in _lookup.Values.Where(node => node.DependsOn.Count(d => !node.Restrictive.Contains(d.Key)) == 0).OrderBy(n => n.Priority))
            {
                workQueue.AddLast(node);
                directQueue[node.Key] = node;
            }

            // Raised only when every node has a non-restrictive dependency, so that no root
            // exists.
            if (workQueue.Count == 0 && _lookup.Values.Count > 0)
            {
                // We got no result but the lookup was populated, throw circular dependency exception
                throw new CircularDependencyException("Circular dependencies detected.");
            }

            int loopCount = 0;
            string lastKey = null;
            List<string> occurred = new List<string>();
            List<string> reoccurred = new List<string>();

            while (workQueue.Count > 0)
            {
                // Caps the number of iterations; past 10000, a DependencyResolverException is
                // thrown instead of looping on nodes that keep being requeued.
                if (++loopCount > 10000)
                {
                    throw new DependencyResolverException("Unexpected error while resolving dependencies.");
                }

                // Prefers a node other than the one just taken that has not already been taken
                // twice, then any node other than the last, and then the front, so a node that was
                // just pushed back is not taken again at once while others wait.
                Node<TType> node = workQueue.FirstOrDefault(q => q.Key != lastKey && !reoccurred.Contains(q.Key)) ?? workQueue.FirstOrDefault(q => q.Key != lastKey) ?? workQueue.First.Value;

                workQueue.Remove(node);
                lastKey = node.Key;
                if (occurred.Contains(node.Key))
                {
                    reoccurred.Add(node.Key);
                }
                else
                {
                    occurred.Add(node.Key);
                }

                foreach (TType dependentNode in ProcessNode(node, workQueue, alreadyYielded, directQueue))
                {
                    yield return dependentNode;
                }
            }
        }

        /// <summary>
        /// A node blocked by a non-restrictive dependency that has not been yielded is pushed to
        /// the queue front; if that dependency is a root it is processed right away, otherwise the
        /// node waits. Only the first blocking entry in DependsOn order is acted on, which is why
        /// Substitute keeps list positions.
        /// </summary>
        private static IEnumerable<TType> ProcessNode(Node<TType> node, LinkedList<Node<TType>> workQueue, List<string> alreadyYielded, Dictionary<string, Node<TType>> directQueue)
        {
            if (alreadyYielded.Contains(node.Key))
            {
                yield break;
            }

            foreach (Node<TType> dependency in node.DependsOn)
            {
                if (!node.Restrictive.Contains(dependency.Key) && !alreadyYielded.Contains(dependency.Key))
                {
                    workQueue.AddFirst(node);
                    if (directQueue.ContainsKey(dependency.Key))
                    {
                        foreach (TType outputNode in ProcessNode(directQueue[dependency.Key], workQueue, alreadyYielded, directQueue))
                        {
                            yield return outputNode;
                        }
                        yield break;
                    }
                    yield break;
                }
            }

            // The node is marked before it is yielded and before its dependents are visited, so
            // recursive paths that reach it again stop at the alreadyYielded check.
            alreadyYielded.Add(node.Key);
            yield return node.Payload;

            // Dependents are tried lowest priority first; each one is yielded only if all of its
            // other dependencies are already out.
            foreach (Node<TType> dependent in node.Dependents.OrderBy(n => n.Priority))
            {
                foreach (TType outputNode in ProcessNode(dependent, workQueue, alreadyYielded, directQueue))
                {
                    yield return outputNode;
                }
            }
        }
    }

    /// <summary>
    /// A vertex of DependencyGraph whose links are object references in both directions; Key is the
    /// string that lookups, callbacks and Restrictive refer to.
    /// </summary>
    public class Node<TType>
    {
        public string Key { get; set; }
        /// <summary>
        /// Lower values are processed earlier, both among roots and among a node's dependents.
        /// </summary>
        public int Priority { get; set; }
        /// <summary>
        /// Order matters, because ProcessNode acts on the first entry that has not been yielded.
        /// </summary>
        public List<Node<TType>> DependsOn { get; set; } = new List<Node<TType>>();
        /// <summary>
        /// Holds only non-restrictive dependents; the traversal follows this list after the node is
        /// yielded.
        /// </summary>
        public List<Node<TType>> Dependents { get; set; } = new List<Node<TType>>();
        public TType Payload { get; set; }

        // Mapping of Node which may remove this Node's reference to it and the method to use.
        // If the other Node does not remove itself then the remaining Node will be notified through the other.
        public Dictionary<string, Action<Node<TType>, Node<TType>>> RemoveCallbacks { get; set; } = new Dictionary<string, Action<Node<TType>, Node<TType>>>();

        // Contains entries from DependsOn which has the Ignore flag in ResolveDependencies.
        public List<string> Restrictive { get; set; } = new List<string>();
    }

    /// <summary>
    /// Thrown by ResolveDependencyOrder when no node is free of non-restrictive dependencies.
    /// </summary>
    public class CircularDependencyException : GoCurrentException
    {
        public CircularDependencyException(string message) : base (message) { }
    }
}
