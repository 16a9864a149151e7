/*
 * Models a node in a persisted tree of containers, each knowing its type, its index in its parent
 * and its parent, and offers path building, lookup, traversal, copying and merging over that tree.
 * Child lookups go through the DataStorage the instance came from, either by SQL queries per
 * subtype table or by searching objects whose ParentContainer points here. Paths of Type[NN] nodes
 * joined by ';' tie the parts together: HierarchicalPath_Full builds them,
 * GetChildByHierarchicalPath resolves them, and merging and template matching compare them.
 * Methods that call GetConnection release it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;

using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Exceptions;
using PririVik.Renletia.Helper;

namespace PririVik.Renletia.DataModel
{
    [RenletiaClassMapping("tContainer", RenletiaClassMappingAttribute.MappingVersions.v201505)]
    public class tContainer : RenletiaBase
    {
        private sContainerType _containerType;
        private int _indexOnParentContainer;
        private tContainer _parentContainer;

        [RenletiaPropertyMapping("ContainerType", RenletiaDataTypes.Text, false, true)]
        public sContainerType ContainerType
        {
            get { return _containerType; }
            set { SetFieldValue(ref _containerType, value); }
        }

        [RenletiaPropertyMapping("IndexOnParentContainer", RenletiaDataTypes.Integer, true, true)]
        public int IndexOnParentContainer
        {
            get { return _indexOnParentContainer; }
            set { SetFieldValue(ref _indexOnParentContainer, value); }
        }

        [RenletiaPropertyMapping("ParentContainer", RenletiaDataTypes.Reference, true, false)]
        public tContainer ParentContainer
        {
            // Every upward walk in this class reads this getter at each step, so it goes through
            // LoadReferencedInstanceIfNeeded rather than the raw field.
            get { return LoadReferencedInstanceIfNeeded(ref _parentContainer); }
            set { SetFieldValue(ref _parentContainer, value); }
        }

        /// <summary>
        /// One path node: the type's SqlId followed by the index padded to two digits, so index 3
        /// gives [03] and index 12 gives [12].
        /// </summary>
        public string HierarchicalPath_Short
        {
            get { return String.Format("{0}[{1:00}]", ContainerType.SqlId, IndexOnParentContainer); }
        }

        public string HierarchicalPath_Full
        {
            get
            {
                // Nodes are gathered from this container up to the root and then reversed, so the
                // root comes first; a root at index 0 with a child at index 2 yields two nodes
                // ending in [00] and [02], joined by ';'.
                var pathNodes = new List<string>();
                for (var cntr = this; cntr != null; cntr = cntr.ParentContainer)
                {
                    pathNodes.Add(cntr.HierarchicalPath_Short);
                }
                pathNodes.Reverse();
                return String.Join(";", pathNodes.ToArray());
            }
        }

        /// <summary>
        /// Walks upward from this container, letting each parent's type map the child's index and
        /// the coordinates gathered so far into the parent's frame, until a container of
        /// upToContainerType is reached. It returns null if a parent's type is not known or if the
        /// root is passed without meeting that type. If this container already has that type, the
        /// loop does not run and the result is the initial offset, or {0, 0, 0} when none is given.
        /// </summary>
        public double[] ComputePositionCoordinates_Nominal(sContainerType upToContainerType,
            double[] initialOffset = null)
        {
            // ToArray copies the caller's offset, so the accumulation below never changes the
            // array passed in.
            var coordinateAccumulator = initialOffset == null
                ? new double[3]
                : initialOffset.ToArray();

            var asKnownAncestorFound = this;

            while (!asKnownAncestorFound.ContainerType.Equals(upToContainerType)
                && (asKnownAncestorFound.ParentContainer != null)
            )
            {
                // we don't have enough data for a proper recusion upwards so we return null
                if (!asKnownAncestorFound.ParentContainer.ContainerType.IsKnown)
                {
                    return null;
                }

                coordinateAccumulator = asKnownAncestorFound.ParentContainer.ContainerType
                    .GetChildCoordinates(asKnownAncestorFound.IndexOnParentContainer, coordinateAccumulator);
                asKnownAncestorFound = asKnownAncestorFound.ParentContainer;
            }

            // The loop also stops at the root; this check tells that case apart from having
            // reached the wanted type.
            if (!asKnownAncestorFound.ContainerType.Equals(upToContainerType))
            {
                return null;
            }

            return coordinateAccumulator;
        }

        /// <summary>
        /// Compares the SqlId of this container and of each ancestor up to the root with
        /// queriedParent's SqlId, so a container counts as a child of itself.
        /// </summary>
        public bool IsChildContainerOf(tContainer queriedParent)
        {
            if (queriedParent == null)
            {
                return false;
            }

            for (tContainer onPathToRoot = this; onPathToRoot != null; onPathToRoot = onPathToRoot.ParentContainer)
            {
                if (onPathToRoot.SqlId == queriedParent.SqlId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the child at idxChild by querying the table of each non-abstract tContainer
        /// subtype whose table exists, because a child may be stored in any of them. Hits are kept
        /// as type and id pairs so the right subtype can be loaded. Returns null without a storage,
        /// without tables or without a hit; several hits only raise a warning, and the first one
        /// found is loaded.
        /// </summary>
        public tContainer GetChildAtIndex(int idxChild)
        {
            if (OriginDataStorage == null)
            {
                return null;
            }

            var derivedTypes = Helper.Reflection.GetAllNonAbstractSubTypes(typeof(tContainer))
                .Where(OriginDataStorage.CheckIfTableExists).ToList();

            if (!derivedTypes.Any())
            {
                return null;
            }

            var idDerivedTypes = new List<Tuple<Type, string>>();

            // Released in the finally block below on every path out of the try, including the null
            // return and a failing query.
            SQLiteConnection sqlite = OriginDataStorage.GetConnection();

            try
            {
                foreach (var type in derivedTypes)
                {
                    var tableName = DataStorage.LookupTableByType[type];

                    using (var cmd = sqlite.CreateCommand())
                    {
                        // The table name comes from DataStorage.LookupTableByType, while the
                        // parent id and index go in as parameters; each ID is read back as a
                        // string.
                        cmd.CommandText += "SELECT ID FROM " + tableName +
                                           " WHERE ParentContainer=@parentContainer AND IndexOnParentContainer=@indexOnParentContainer";
                        cmd.Parameters.AddWithValue("@parentContainer", Convert.ToString(SqlId));
                        cmd.Parameters.AddWithValue("@indexOnParentContainer", idxChild);

                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                idDerivedTypes.Add(new Tuple<Type, string>(type, rdr.GetString(0)));
                            }
                        }
                    }
                }

                if (idDerivedTypes.Count == 0)
                {
                    return null;
                }
                if (idDerivedTypes.Count != 1)
                {
                    Helper.Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, 0,
                        "GetChildAtIndex(Int32 idxChild): More than one child at index " + idxChild + " found.");
                }

                var tuple = idDerivedTypes.First();

                return OriginDataStorage.Load<tContainer>(tuple.Item2, tuple.Item1);

            }
            finally
            {
                OriginDataStorage.ReleaseConnection();
            }
        }

        /// <summary>
        /// Resolves a path against this container. The first node must describe this container
        /// itself (same index, same type text), and each later node descends through
        /// GetChildAtIndex. For A[00];B[02] it checks that this is at index 0 with type text A,
        /// then loads child 2 and checks its type text is B. A wrong type or a missing child gives
        /// null, while bad syntax, a first-index mismatch or an index above MaxChildCount - 1
        /// throw.
        /// </summary>
        public tContainer GetChildByHierarchicalPath(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException("path", "tContainer.GetChildByHierarchicalPath(): " +
                                                        "Invalid hierarchical-path! (It's empty or null!)");
            }

            var pathNodesEnumerator = new Queue<string>(path.Split(';'));

            tContainer result = null;

            while (pathNodesEnumerator.Count > 0)
            {
                var node = pathNodesEnumerator.Dequeue();

                var nodeIndexArray = node.Split('[');
                if (nodeIndexArray.Length != 2)
                {
                    throw new ArgumentException("tContainer.GetChildByHierarchicalPath(): " +
                                                "Invalid hierarchical-path! Invalid node syntax: " + node);
                }
                var typeNameOnPathLeftSide = nodeIndexArray[0];
                // TrimEnd strips the closing bracket, so B[02] leaves 02, which parses to 2; text
                // that is not a number makes Convert.ToInt32 throw.
                var indexOnPathRightSide = Convert.ToInt32(nodeIndexArray[1].TrimEnd(']'));

                // at first we initialize the result 
                if (result == null)
                {
                    result = this;
                    if (indexOnPathRightSide != result.IndexOnParentContainer)
                    {
                        throw new ArgumentException("tContainer.GetChildByHierarchicalPath(): " +
                                                    "Invalid hierarchical-path! Mismatching node index. " +
                                                    "Path expected the topmost item to be at index " +
                                                    indexOnPathRightSide +
                                                    " , but we found it to be " + result.IndexOnParentContainer);
                    }
                }
                else
                {
                    if (indexOnPathRightSide >= result.ContainerType.MaxChildCount)
                    {
                        throw new ArgumentException("tContainer.GetChildByHierarchicalPath(): " +
                                                    "Invalid hierarchical-path! Invalid index value. Container's of type " +
                                                    result.ContainerType.SqlId + " can contain children with a index up to " +
                                                    (result.ContainerType.MaxChildCount - 1) +
                                                    ", but the path requested a child with index " + indexOnPathRightSide);
                    }

                    result = result.GetChildAtIndex(indexOnPathRightSide);
                    if (result == null)
                    {
                        return null;
                    }
                }

                // Compared as text, with case kept, against ContainerType.ToString(); a mismatch
                // means the path leads elsewhere and yields null.
                if (typeNameOnPathLeftSide != result.ContainerType.ToString())
                {
                    // this is not the path we were querying
                    return null;
                }
            }
            return result;
        }

        /// <summary>
        /// Finds direct children as stored objects whose ParentContainer refers to this one,
        /// ordered by IndexOnParentContainer. Unlike GetChildAtIndex, it throws when there is no
        /// storage. It also throws a RenletiaException when two children share an index, e.g.
        /// indices 0, 1, 1.
        /// </summary>
        public List<tContainer> GetChildContainers()
        {
            if (OriginDataStorage == null)
            {
                const string msg = "OriginDataStorage is null, thus no child containers can be found.";
                Helper.Logging.TheTraceSource.TraceEvent(TraceEventType.Critical, 0, msg);
                throw new NullReferenceException(msg);
            }
            
            var costumChildren = new List<tContainer>();
            costumChildren.AddRange(OriginDataStorage.GetObjWithRefToGivenObj<tContainer>(this, "ParentContainer")
                .OrderBy(a => a.IndexOnParentContainer)
                .ToList());

            var indices = (from child in costumChildren select child.IndexOnParentContainer).ToList();
            if (indices.Count != indices.Distinct().Count())
            {
                throw new RenletiaException("tContainer.GetChildContainers(): Found duplicate sequence indices!");
            }

            return costumChildren;
        }
        /// <summary>
        ///     Returns all child containers of the current instance.
        /// </summary>
        /// <returns>List&lt;tContainer&gt;</returns>
        public List<tContainer> GetAllChildContainers()
        {
            // Breadth-first: each pass replaces the frontier with the children of every container
            // in it and appends them, so the result lists all depth-1 children, then depth 2, and
            // so on. The loop ends when a pass finds no children, and each visited container costs
            // one GetChildContainers call.
            var allChildContainers = new List<tContainer>();

            List<tContainer> topCostumChildren = new List<tContainer> { this }; 

            while (topCostumChildren.Count > 0) // The topmost container children are always children of 'this'
            {
                var childChildren = topCostumChildren;
                var costumChildChildren = new List<tContainer>();
                foreach (tContainer cChild in childChildren)
                {
                    List<tContainer> tempChildren = cChild.GetChildContainers();
                    costumChildChildren.AddRange(tempChildren);
                }
                topCostumChildren = costumChildChildren;
                allChildContainers.AddRange(topCostumChildren); // Exclude the 'this' from the result collection
            }
            return allChildContainers;
        }

        /// <summary>
        /// A capillary returns only itself; any other container returns the tCapillary instances
        /// among its bottommost descendants, so capillaries that still have stored children are
        /// left out.
        /// </summary>
        public List<tCapillary> GetAllChildCapillaries()
        {
            var list = new List<tCapillary>();
            if (this is tCapillary)
            {
                list.Add(this as tCapillary);
            }
            else
            {
                list.AddRange(GetBottommostChildContainers().OfType<tCapillary>()); 
            }
            return list; 
        }

        /// <summary>
        /// Reads the IDs of all tContainer rows with no parent and loads each through ds.Load
        /// before the connection is released; with no tContainer table the list is empty.
        /// </summary>
        public static List<tContainer> GetTopmostContainers(DataStorage ds)
        {
            var list = new List<tContainer>();

            if (!ds.CheckIfTableExists(typeof(tContainer)))
            {
                return list;
            }

            var ids = new List<string>();
            SQLiteConnection sqlite = ds.GetConnection();

            try
            {
                using (var cmd = sqlite.CreateCommand())
                {
                    cmd.CommandText = "SELECT ID FROM tContainer WHERE ParentContainer IS NULL";

                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            ids.Add(rdr.GetString(0));
                        }
                    }
                }

                list.AddRange(ids.Select(id => ds.Load<tContainer>(id)));
            }
            finally
            {
                ds.ReleaseConnection();
            }
            
            return list;
        }

       
        /// <summary>
        /// Follows ParentContainer until it is null; a container without a parent returns itself.
        /// </summary>
        public tContainer GetTopmostParentContainer()
        {
            var csnr = this;
            while (csnr.ParentContainer != null)
            {
                csnr = csnr.ParentContainer;
            }
            return csnr;
        }

        /// <summary>
        /// Collects the leaves under this container depth-first. A type with MaxChildCount 0, or a
        /// container with no stored children, is its own single leaf; otherwise the leaves of each
        /// child are concatenated in index order. E.g. a root with a leaf at index 0 and a holder
        /// of two leaves at index 1 gives three leaves. Without a cache, the SelectMany result is
        /// lazy, so the children's subtrees are queried only when it is enumerated.
        /// </summary>
        public IEnumerable<tContainer> GetBottommostChildContainers(
            IDictionary<tContainer, List<tContainer>> childContainerCache = null)
        {
            // We try to cache container-children to avoid repeated SQLite GetChildContainers() calls.
            List<tContainer> result;
            // A cache hit skips every storage query for this subtree.
            if (childContainerCache != null && childContainerCache.TryGetValue(this, out result))
            {
                return result;
            }

            // Termination rule for recursion
            if (ContainerType.MaxChildCount == 0)
            {
                // This leaf result is not written to the cache, unlike the one for a container
                // with no children.
                return Enumerable.Repeat(this, 1);
            }

            var childContainers = GetChildContainers();

            // Another termination rule for recursion
            if (childContainers.Count == 0 /* This container has no child containers. Let's use it as bottom-most container */)
            {
                return WriteToCacheIfExistingAndReturn(this, Enumerable.Repeat(this, 1), childContainerCache);
            }
            else
            {
                return WriteToCacheIfExistingAndReturn(this, childContainers.SelectMany(childContainer =>
                    childContainer.GetBottommostChildContainers(childContainerCache)), childContainerCache);
            }
        }

        /// <summary>
        /// Returns created fullCopy and puts all created copies to the input collection
        /// </summary>
        /// <param name="listOfCopiedObjects">The list of all copied containers.</param>
        /// <returns></returns>
        public tContainer CreateTemplateBasedCopy_AlsoCopyAllItsChildContainersAndCompounds(
            out List<RenletiaBase> listOfCopiedObjects)
        {
            // Copies level by level. The dictionary maps each new copy to the source children
            // still to be copied under it, and each pass copies those children, points them at the
            // copied parent and queues their own children for the next pass. The root copy gets no
            // new parent here, and the loop ends once a level has no children left.
            listOfCopiedObjects = new List<RenletiaBase>();

            // containers to process
            var containerAndItsChildren = new Dictionary<tContainer, List<tContainer>>();

            // create the first copy
            var copy = (CreateTemplateBasedCopy()) as tContainer; // copy itself

            listOfCopiedObjects.Add(copy);

            // get the child containers for the source (to-be-copied) container 
            containerAndItsChildren[copy] = new List<tContainer>(GetChildContainers());

            while (containerAndItsChildren.Any())
            {
                var childChildrenContainer = new Dictionary<tContainer, List<tContainer>>();

                foreach (var container in containerAndItsChildren.Keys)
                {
                    foreach (var childContainer in containerAndItsChildren[container])
                    {
                        // create a copy of the child to be copied
                        var copiedChild = (childContainer.CreateTemplateBasedCopy()) as tContainer;
                        // Links the copy to the copy of its parent, not to the source parent, so
                        // the copies form their own tree.
                        copiedChild.ParentContainer = container;

                        listOfCopiedObjects.Add(copiedChild);

                        // add the child's children to be copied
                        childChildrenContainer[copiedChild] =
                            new List<tContainer>(childContainer.GetChildContainers());
                    }
                }
                containerAndItsChildren = childChildrenContainer;
            }
            return copy;
        }

        /// <summary>
        /// Copeis the current container tree to the rootOfTargetTree and adptes the source tree in order to be able to merge into th target tree.
        /// ! Only valid if there is no parallel removal of items !
        /// </summary>
        /// <param name="rootOfTargetTree">The root of target tree.</param>
        /// <returns>Top most container in the targetTree that belongs to the currently copy tree.</returns>
        public tContainer MergeCopyIntoAnotherTree(tContainer rootOfTargetTree)
        {
            // Walks from this container up through its source ancestors, looking up the same path
            // in the target tree each time. Ancestors with no counterpart are fully copied,
            // detached and chained under one another. The first ancestor that already exists in
            // the target ends the walk and becomes the chain's parent, and if this container
            // itself exists there, its data overwrites the target container instead. All created
            // or changed containers go to one SaveMany call, and this container's counterpart in
            // the target is returned.
            var listOfCopiedObjects = new List<RenletiaBase>();

            // Make sure the currently source-tree is mergeable into the specified target-tree
            if (rootOfTargetTree == null) throw new ArgumentNullException("rootOfTargetTree");
            if (rootOfTargetTree.OriginDataStorage == null)
            {
                throw new ArgumentException(
                    "rootOfTargetTree must be a presisted object! (Saved to a DataStorage)", "rootOfTargetTree");
            }
            // Both root paths must be equal, since each source path is later resolved from
            // rootOfTargetTree, and GetChildByHierarchicalPath requires the first node to describe
            // that root.
            if (!GetTopmostParentContainer().HierarchicalPath_Full.Equals(
                rootOfTargetTree.HierarchicalPath_Full,
                StringComparison.Ordinal))
                throw new ArgumentException("Topmost-parents of source and target are not compatible!");

            tContainer firstCopiedContainerOnTargetTree = null;
            var previousCopiedContainerOn_TargetTree = (tContainer)null;

            // For each container on the source-tree, starting with the the deepest child...
            tContainer currentSourceContainer = this;
            bool higherLevelContainerFoundOnTargetTree = false;
            while (currentSourceContainer != null && !higherLevelContainerFoundOnTargetTree)
            {
                // Check if matching container already exists on target-tree
                tContainer currentContainer_OnTargetTree =
                    rootOfTargetTree.GetChildByHierarchicalPath(currentSourceContainer.HierarchicalPath_Full);

                // Case 1: There is already a matching container on the target-tree
                if (currentContainer_OnTargetTree != null)
                {
                    higherLevelContainerFoundOnTargetTree = true; // This will terminate the WHILE loop, once this case has been processed.    
                    // Case 1.1: There is already a matching container on the target-tree AND it i the currentSourceContainer, which is at the bottom of the source-tree

                    if (currentSourceContainer == this)
                    {
                        // Overwriting is only allowed when the target parent holds exactly one
                        // child at this index.
                        if (currentContainer_OnTargetTree.ParentContainer != null &&
                            currentContainer_OnTargetTree.ParentContainer.GetChildContainers().Count(child =>
                                child.IndexOnParentContainer == IndexOnParentContainer) != 1)
                        {
                            throw new ArgumentException(
                                String.Format(
                                    "Parent of the already existing container has more than one child container with IndexOnParentContainer={0}! This means that the target-tree was already malformed before this merging!",
                                    IndexOnParentContainer));
                        }

                        if (currentContainer_OnTargetTree.Annotations.Any() &&
                            !currentSourceContainer.Annotations.Any())
                        {
                            Helper.Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, 0,
                                "tContainer.MergeCopyIntoAnotherTree(): It's suspicious that we are overwriting an annotated container on the target-tree with a non-annotated container from the source tree!");
                        }

                        // Overwrite the data of the existing container with the data from the new copy
                        var oldParent = currentContainer_OnTargetTree.ParentContainer;
                        // The target parent is saved before CopyPropertyValuesTo and restored
                        // after it, so the container stays attached to the target tree whatever
                        // parent the copied values bring.
                        CopyPropertyValuesTo(currentContainer_OnTargetTree);
                        currentContainer_OnTargetTree.ParentContainer = oldParent; // Restore parent

                        // queue up an update
                        listOfCopiedObjects.Add(currentContainer_OnTargetTree);
                    } // if (currentSourceContainer == this)

                    // Case 1.2: Reconnect the currentSourceContainer to a matching container on the target-tree
                    else if (previousCopiedContainerOn_TargetTree != null)
                    {
                        // Runs before the chain is linked below, so an existing child at the chain
                        // top's index would clash with it.
                        if (
                            currentContainer_OnTargetTree.GetChildContainers()
                            .Any(child => child.IndexOnParentContainer == previousCopiedContainerOn_TargetTree.IndexOnParentContainer)
                        )
                        {
                            throw new ArgumentException("First matching container on the target-tree already has a child container with a conflicting index! This can happen if the container-type of previously created copy is different from the container-type of any already existing container on the target-tree!");
                        }
                    }
                } // End of Case 1
                else // Case 2: No matching container found on target tree
                {
                    // We add the source-container to the target-tree, by replacing its ParentContainer tContainer from the source-tree with a one from the target-tree.
                    // This will be done outside this IF block, once the replacement of container gets know...
                    currentContainer_OnTargetTree = (tContainer)currentSourceContainer.CreateFullCopy();
                    // Cleared so the copy stays detached until the next pass links it under the
                    // target counterpart of its source parent.
                    currentContainer_OnTargetTree.ParentContainer = null;

                    // queue up an update
                    listOfCopiedObjects.Add(currentContainer_OnTargetTree);
                } // Case 2: No matching container found on target tree

                // Hold on the first container found on the target tree that matches an element on the source-tree
                if (firstCopiedContainerOnTargetTree == null)
                {
                    firstCopiedContainerOnTargetTree = currentContainer_OnTargetTree;
                }

                // From the second execution of the loop, we can use the CHILD tContainer from the target-tree
                if (previousCopiedContainerOn_TargetTree != null)
                {
                    // Attaches the copy from the previous pass under the container found or
                    // created on this pass.
                    previousCopiedContainerOn_TargetTree.ParentContainer = currentContainer_OnTargetTree;
                }

                // Update the child reference, for the next execution
                previousCopiedContainerOn_TargetTree = currentContainer_OnTargetTree;

                // Traverse to next higher level container of source-tree
                currentSourceContainer = currentSourceContainer.ParentContainer;
            }

            // send everything to the db
            rootOfTargetTree.OriginDataStorage.SaveMany(listOfCopiedObjects);

            return firstCopiedContainerOnTargetTree;
        }

        /// <summary>
        /// Hands the bottommost containers under this one, taken from the cache when one is given,
        /// to SaveCopyMany in the caller's transaction scope. It then loads the container with this
        /// instance's SqlId and runtime type from that target storage.
        /// </summary>
        public tContainer SaveCopyWithAllOfItsChildren(Helper.SQLManagement.TransactionScope transactionScopeOnTargetDataStorage,
            IDictionary<tContainer, List<tContainer>> bottomMostContainerCache = null)
        {
            transactionScopeOnTargetDataStorage.RENLETIADataStorage.SaveCopyMany(transactionScopeOnTargetDataStorage,
                GetBottommostChildContainers(bottomMostContainerCache));

            return transactionScopeOnTargetDataStorage.RENLETIADataStorage.Load<tContainer>(SqlId, GetType());
        }

        /// <summary>
        /// An ordinal substring test on full paths, so a template path A[00];B[01] matches a
        /// container at A[00];B[01];C[03]; the template path may occur anywhere in it, not only at
        /// the start.
        /// </summary>
        public bool MatchesTemplate(tContainer templateContainer)
        {
            var pathOfTemplate = templateContainer.HierarchicalPath_Full;
            return (HierarchicalPath_Full.IndexOf(pathOfTemplate, StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Each capillary is tested against the template's leaves in order and counted only for the
        /// first one it matches, so it appears in the result at most once, in input order. Template
        /// leaves that no capillary matched are logged as warnings with event id 10000.
        /// </summary>
        public static List<tCapillary> GetListOfCapillariesWhichMatchContainerTemplate(
            List<tCapillary> availableCapillaries, tContainer containerTemplate)
        {
            var matchingCapillaries = new List<tCapillary>();
            var bottommostChildrenOfTemplate = containerTemplate.GetBottommostChildContainers().ToList();
            var bottommostChildrenHits = new Dictionary<tContainer, int>();
            foreach (var bottommostChild in bottommostChildrenOfTemplate)
            {
                bottommostChildrenHits[bottommostChild] = 0;
            }
            foreach (var capillary in availableCapillaries)
            {
                foreach (var bottommostChild in bottommostChildrenOfTemplate)
                {
                    if (capillary.MatchesTemplate(bottommostChild))
                    {
                        matchingCapillaries.Add(capillary);
                        bottommostChildrenHits[bottommostChild]++;
                        break;
                    }
                }
            }
            foreach (var pair in from p in bottommostChildrenHits where p.Value == 0 select p)
            {
                Helper.Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, 10000,
                    "None the the available tCapillary instances matched the container-template item with path {0}",
                    pair.Key.HierarchicalPath_Full);
            }

            return matchingCapillaries;
        }


        /// <summary>
        /// With a cache, the sequence is materialized once, so the cache and the caller share the
        /// same list and later reads do not query storage again. Without a cache, the lazy sequence
        /// is returned unchanged.
        /// </summary>
        private static IEnumerable<tContainer> WriteToCacheIfExistingAndReturn(tContainer container,
            IEnumerable<tContainer> bottomMostChildrenForContainer, IDictionary<tContainer, List<tContainer>> childContainerCache)
        {
            if (childContainerCache != null)
            {
                var list = bottomMostChildrenForContainer.ToList();
                childContainerCache[container] = list;
                return list;
            }
            return bottomMostChildrenForContainer;
        }
    }
}
