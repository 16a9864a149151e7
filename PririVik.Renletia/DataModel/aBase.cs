/*
 * Gives every action class a tree stored in its own table. Each row points to its parent through
 * ParentAction and keeps its position in IndexOnParentAction, and it also holds a container, a run
 * state, start and finish times, a device and an implementation id. GetChildActions queries the
 * origin storage for rows that reference this one, and the walks that collect all descendants or
 * only the leaves are built on it. GetTopmostAction climbs the tree in the opposite direction. A
 * copy is made by taking a template-based copy, copying the whole container tree, relinking the
 * copy to the given parent and saving it in the caller's transaction.
 */
using PririVik.Renletia.Exceptions;
using PririVik.Renletia.Helper;
using PririVik.Renletia.Helper.SQLManagement;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;

namespace PririVik.Renletia.DataModel
{
    /// <summary>
    /// Base-class for all "action"-like RENLETIA-classes (which might contain child-actions within the same SQl-table).
    /// </summary>
    public abstract class aBase : RenletiaBase
    {
        #region States-enum

        /// <summary>
        /// Stored in an Integer column, so the explicit numbers are what rows actually hold;
        /// renumbering a member would change the meaning of existing rows.
        /// </summary>
        public enum States
        {
            Completed = 0,
            Pending = 1,
            Running = 2,
            Cancelled = 3,
            Failed = 4
        };

        #endregion

        #region Externally mapped properties


        /// <summary>
        /// Reference to parent instance of the same class!
        /// </summary>
        [RenletiaPropertyMapping("ParentAction", RenletiaDataTypes.Reference,
            isNullable: true, defaultValue: "")]
        public aBase ParentAction
        {
            get
            {return this.LoadReferencedInstanceIfNeeded(ref _parentAction);}
            set
            {SetFieldValue(ref _parentAction, value);}
        }
        private aBase _parentAction = null;


        /// <summary>
        /// GetChildActions sorts siblings by this value and throws if two share it; gaps such as 0,
        /// 2, 5 are accepted.
        /// </summary>
        [RenletiaPropertyMapping("IndexOnParentAction", RenletiaDataTypes.Integer,
            isNullable: false, defaultValue: "")]
        public int IndexOnParentAction
        {
            get
            {return _indexOnParentAction;}
            set
            {SetFieldValue(ref _indexOnParentAction, value);}
        }
        private int _indexOnParentAction = 0;


        [RenletiaPropertyMapping("Container", RenletiaDataTypes.Reference,
            isNullable: true, defaultValue: "")]
        public tContainer Container
        {
            get
            {return LoadReferencedInstanceIfNeeded(ref _container);}
            set
            {SetFieldValue(ref _container, value);}
        }
        private tContainer _container = null;


        [RenletiaPropertyMapping("State", RenletiaDataTypes.Integer,
            false, false, 0, "")]
        public aBase.States State
        {
            get
            {return _state;}
            set
            {SetFieldValue(ref _state, value);}
        }
        /// <summary>
        /// New actions start as Pending, not as Completed, which is the enum's zero value.
        /// </summary>
        private aBase.States _state = States.Pending;


        [RenletiaPropertyMapping("UtcStarted", RenletiaDataTypes.DateTime,
            false, false, 0, "")]
        public DateTime UtcStarted
        {
            get
            {return _utcStarted;}
            set
            {SetFieldValue(ref _utcStarted, value);}
        }
        private DateTime _utcStarted = DateTime.MinValue;


        [RenletiaPropertyMapping("UtcFinished", RenletiaDataTypes.DateTime,
            false, false, 0, "")]
        public DateTime UtcFinished
        {
            get
            {return _utcFinished;}
            set
            {SetFieldValue(ref _utcFinished, value);}
        }
        private DateTime _utcFinished = DateTime.MinValue;


        [RenletiaPropertyMapping("Device", RenletiaDataTypes.Reference,
            true, false, 0, "")]
        public tDevice Device
        {
            get
            {return LoadReferencedInstanceIfNeeded(ref _device);}
            set
            {SetFieldValue(ref _device, value);}
        }
        private tDevice _device = null;


        [RenletiaPropertyMapping("ActionLogicImplementationId", RenletiaDataTypes.Text,
            false, false, 0, "")]
        public string ActionLogicImplementationId
        {
            get
            {return _actionLogicImplementationId;}
            set
            {SetFieldValue(ref _actionLogicImplementationId, value);}
        }
        private string _actionLogicImplementationId = "";

        #endregion

        #region Constructors

        /// <summary>
        /// Instantiate an action-object from an existing one by creating a copy defined by its templates (rather than its raw values).
        /// </summary>
        public virtual aBase CreateAndSaveTemplateBasedCopy(
            TransactionScope transactionScopeOnTargetStorage,
            aBase parentAction,
            int indexOnParentAction,
            IDictionary<tContainer, List<tContainer>> bottomMostContainerCache = null)
        {
            // The as-cast gives null both when the copy is null and when it is not an aBase;
            // either case ends in the exception below.
            var newAction = CreateTemplateBasedCopy() as aBase;
            if (newAction == null)
                throw new RenletiaException(
                    $"{nameof(aBase)}.{nameof(CreateAndSaveTemplateBasedCopy)}(): Failed to generate a template-based-copy of {GetType().Name}({this.SqlId})");

            //
            // Create and serialize copy of all containers AND all of their children!
            //  (IMPORTANT for all actions, because they even contain Containers which are hidden from the user (e.g. used in AffinityAnalysis/CooldownAnalysis))
            //

            var topMostContainerCopy = Container == null ? null : Container.SaveCopyWithAllOfItsChildren(transactionScopeOnTargetStorage, bottomMostContainerCache);

            //
            //  Assign the new action to the new container (and vice versa)!
            //
            newAction.Container = topMostContainerCopy;
            // The copy takes the caller's parent and index, not this action's, so the source can
            // be inserted at a new place in another tree. The caller must keep indices unique
            // among siblings, or GetChildActions will later throw.
            newAction.ParentAction = parentAction;
            newAction.IndexOnParentAction = indexOnParentAction;

            // Saved only after Container, ParentAction and IndexOnParentAction are set, so the
            // stored row already holds the new links. The container tree was copied through the
            // same transaction scope.
            transactionScopeOnTargetStorage.Save(newAction);

            return newAction;
        }

        #endregion

        #region Other data members

        /// <summary>
        /// Returns an empty list if the aSeries table does not exist yet. Otherwise it reads the
        /// IDs of parentless series with a non-empty Caption, oldest CreatedOn first, and loads
        /// each one by id.
        /// </summary>
        public static List<aSeries> GetTopmostActions(DataStorage ds)
        {
            var result = new List<aSeries>();
            if (!ds.CheckIfTableExists(typeof(aSeries)))
            {
                return result;
            }
            var list = new List<string>();
            var sqliteConnection = ds.GetConnection();
            try
            {
                using (var sqliteCommand = sqliteConnection.CreateCommand())
                {
                    sqliteCommand.CommandText = "SELECT ID FROM aSeries WHERE ParentAction IS NULL AND length(Caption)>0 ORDER BY CreatedOn";
                    using (var sqliteDataReader = sqliteCommand.ExecuteReader())
                    {
                        while (sqliteDataReader.Read())
                        {
                            var item = sqliteDataReader[PrimaryKeyColumnName] as string;
                            list.Add(item);
                        }
                    }
                }
                // IDs are gathered first and loaded only after the reader is disposed, but still
                // inside the try, so ReleaseConnection in finally runs after every Load whether or
                // not one throws.
                result.AddRange(list.Select(id => ds.Load<aSeries>(id)));
            }
            finally
            {
                ds.ReleaseConnection();
            }
            return result;
        }

        /// <summary>
        /// Follows ParentAction links upward, loading each parent on demand, until one is null; an
        /// action with no parent returns itself.
        /// </summary>
        public aBase GetTopmostAction()
        {
            var current = this;
            while (current.ParentAction != null)
                current = current.ParentAction;
            return current;
        }

        public List<aBase> GetChildActions()
        {
            return GetChildActions<aBase>();
        }

        public List<T> GetChildActions<T>() where T : aBase
        {
            // Children are found by querying storage, so an instance without OriginDataStorage
            // cannot answer; the warning is logged before NullReferenceException is thrown.
            if (OriginDataStorage == null)
            {
                Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "Can't fetch ChildActions. OriginDataStorage is missing.");
                throw new NullReferenceException("Can't fetch ChildActions. OriginDataStorage is missing.");
            }
            var children = new List<T>();
            // Fetches the rows whose ParentAction column references this object and sorts them by
            // IndexOnParentAction, so the list follows the stored sequence rather than storage
            // order.
            children.AddRange(OriginDataStorage.GetObjWithRefToGivenObj<T>(this, "ParentAction").OrderBy(a => a.IndexOnParentAction).ToList());

            //
            //  Verification of sequence-index-consistency:
            //
            var childIndices = children.Select(a => a.IndexOnParentAction).ToList();
            // Indices 0, 1, 1 give three entries but only two distinct values, so this throws.
            if (childIndices.Count != childIndices.Distinct().Count())
                throw new RenletiaException($"{nameof(aBase)}.{nameof(GetChildActions)}(): Found duplicate sequence indices!");

            return children;
        }

        /// <summary>
        /// Collects all descendants breadth-first, one layer at a time, and leaves out the starting
        /// action itself. At each layer, the LoopedAction of every aForEach in the current list is
        /// added to that list. Its children therefore enter the next layer and the result, but the
        /// looped action itself is added only if it is also someone's child.
        /// </summary>
        public List<aBase> GetAllChildActions()
        {
            var result = new List<aBase>();
            var searchList = new List<aBase>();
            searchList.Add(this);
            while (searchList.Count > 0) //...as long as there are remaining siblings
            {
                //
                //  If we find an aForEach-block, we have to add its target-action ("looped action") as an additional search path:
                //
                var loopedActions = searchList.OfType<aForEach>().Select(fe => fe.LoopedAction).ToList();
                searchList.AddRange(loopedActions);

                //
                //  Descend into next hirarchy-layer by gathering all child-actions of the current list:
                //
                var curSearchList = searchList;
                searchList = new List<aBase>(); // (start new working-list)
                foreach (var curAction in curSearchList)
                {
                    var children = curAction.GetChildActions();
                    searchList.AddRange(children);
                }
                //
                //  ...add all that child-actions as result...and continue to descend hirarchy-layer by layer:
                //
                result.AddRange(searchList);
            }
            return result;
        }

        /// <summary>
        /// Returns the leaves below this action, collected layer by layer; an action with no
        /// children returns a list holding only itself. Unlike GetAllChildActions, this walk does
        /// not follow the looped actions of aForEach blocks.
        /// </summary>
        public List<aBase> GetBottommostChildActions()
        {
            var result = new List<aBase>();
            var searchList = new List<aBase>();
            searchList.Add(this);
            while (searchList.Count > 0) //...as long as there are remaining siblings
            {
                //
                //  Descend into next hirarchy-layer by gathering all child-actions of the current list:
                //
                var curSearchList = searchList;
                searchList = new List<aBase>(); // (start new working-list)
                foreach (var curAction in curSearchList)
                {
                    //
                    //  Attach leaves to the result list:
                    //
                    var children = curAction.GetChildActions();
                    // A node without children is a leaf and goes to the result instead of the next
                    // layer, so the loop ends once every branch has reached its bottom.
                    if (children.Count == 0)
                    {
                        result.Add(curAction);
                        continue;
                    }
                    //
                    //  ...otherwise: add all that grandchild-actions to the next-layer-work-list:
                    //
                    searchList.AddRange(children);
                }
            }
            return result;
        }


        #endregion
    }
}
