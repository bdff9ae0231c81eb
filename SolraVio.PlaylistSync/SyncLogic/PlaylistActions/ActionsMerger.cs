/*
 * Decides how two logged sync actions conflict when they are merged. Merge sorts the pair by
 * whether each side is a delete and sends it to one of four rule methods through a table built
 * once in the private constructor. The single shared instance comes from Instance. The action
 * classes call Merge(target, this), so the action doing the merge is the base. Each rule compares
 * element and container ids, then timestamps, and returns NeedIgnoreTarget to drop the target,
 * NeedRemoveBase to drop the base, or NoConfilcts otherwise.
 */
using System;
using System.Collections.Generic;
using SolraVio.PlaylistSync.SyncLogic.Actions;

namespace SolraVio.PlaylistSync.SyncLogic.PlaylistActions
{
    public class ActionsMerger
    {
        /// <summary>
        /// Keyed by (target is delete, base is delete). Tuple compares by value, so the new tuple
        /// built in Merge finds its entry. All four combinations are filled, so the lookup never
        /// misses.
        /// </summary>
        private Dictionary<Tuple<bool, bool>, Func<IAction, IAction, ActionMergeResult>> _actionsFuncDictionary;

        /// <summary>
        /// Only IDeleteAction is checked here. Every other action falls into a non-delete slot and
        /// is told apart inside the rule methods.
        /// </summary>
        public ActionMergeResult Merge(IAction targetAction, IAction baseAction)
        {
            bool isTargetDelete = targetAction is IDeleteAction;
            bool isBaseDelete = baseAction is IDeleteAction;
            Tuple<bool, bool> tuple = new Tuple<bool, bool>(isTargetDelete, isBaseDelete);

            return _actionsFuncDictionary[tuple].Invoke(targetAction, baseAction);
        }

        private ActionsMerger()
        {
            InitializeDictionary();
        }

        /// <summary>
        /// The nested class holds the instance, so it is created on first use of Instance, and the
        /// type initializer runs only once.
        /// </summary>
        private class SingletonNested
        {
            public static ActionsMerger Instance = new ActionsMerger();
        }

        public static ActionsMerger Instance
        {
            get { return SingletonNested.Instance; }
        }

        private void InitializeDictionary()
        {
            _actionsFuncDictionary = new Dictionary<Tuple<bool, bool>, Func<IAction, IAction, ActionMergeResult>>
                                     {
                                         {new Tuple<bool, bool>(true, false), MergeDeleteWithOther},
                                         {new Tuple<bool, bool>(false, true), MergeOtherWithDelete},
                                         {new Tuple<bool, bool>(false, false), MergeOtherWithOther},
                                         {new Tuple<bool, bool>(true, true), MergeDeleteWithDelete}
                                     };
        }

        /// <summary>
        /// Target is a delete. Example: a delete of X at 10:00 against a base list action working
        /// in container X at 10:05 gives NeedIgnoreTarget. If the container id matches but the
        /// delete is not older, the element-id branch is skipped and the result is NoConfilcts.
        /// </summary>
        private static ActionMergeResult MergeDeleteWithOther(IAction targetAction, IAction baseAction)
        {
            IListAction deleteListAction = targetAction as IListAction;
            if (deleteListAction != null && baseAction is IListAction)
            {
                IListAction listAction = baseAction as IListAction;
                if (deleteListAction.ElementId == listAction.ContainerId)
                {
                    if (deleteListAction.TimeStamp < listAction.TimeStamp)
                    {
                        return ActionMergeResult.NeedIgnoreTarget;
                    }
                }
                else if (deleteListAction.ElementId == listAction.ElementId)
                {
                    // Equal timestamps fall through to NeedRemoveBase, so a tie goes to the
                    // delete.
                    if (deleteListAction.TimeStamp < listAction.TimeStamp)
                    {
                        return ActionMergeResult.NeedIgnoreTarget;
                    }
                    return ActionMergeResult.NeedRemoveBase;
                }
            }
            else if (deleteListAction != null && baseAction is IPropertyChangeAction)
            {
                // A property change of the deleted element wins only when it is strictly newer
                // than the delete.
                IPropertyChangeAction baseAct = baseAction as IPropertyChangeAction;
                if (deleteListAction.ElementId == baseAct.ElementId && deleteListAction.TimeStamp < baseAct.TimeStamp)
                {
                    return ActionMergeResult.NeedIgnoreTarget;
                }
            }
            return ActionMergeResult.NoConfilcts;
        }

        private static ActionMergeResult MergeOtherWithDelete(IAction targetAction, IAction baseAction)
        {
            IListAction deleteListAction = baseAction as IListAction;
            if (deleteListAction != null && targetAction is IListAction)
            {
                IListAction targetListAction = targetAction as IListAction;
                // A list action on the deleted element itself loses if it is older, and a tie
                // removes the delete.
                if (targetListAction.ElementId == deleteListAction.ElementId)
                {
                    if (targetListAction.TimeStamp < deleteListAction.TimeStamp)
                    {
                        return ActionMergeResult.NeedIgnoreTarget;
                    }
                    return ActionMergeResult.NeedRemoveBase;
                }
                // The target works inside the deleted container.
                if (targetListAction.ContainerId == deleteListAction.ElementId)
                {
                    if (targetListAction.TimeStamp < deleteListAction.TimeStamp)
                    {
                        return ActionMergeResult.NeedIgnoreTarget;
                    }
                    return ActionMergeResult.NeedRemoveBase;
                }
            }
            else if (deleteListAction != null && targetAction is IPropertyChangeAction)
            {
                IPropertyChangeAction targetPropertyAction = targetAction as IPropertyChangeAction;
                // A property change of the deleted element made after the delete removes the delete.
                // A change made at the same time or earlier gives no conflict.
                if (targetPropertyAction.ElementId == deleteListAction.ElementId && targetPropertyAction.TimeStamp > deleteListAction.TimeStamp)
                {
                    return ActionMergeResult.NeedRemoveBase;
                }
            }
            return ActionMergeResult.NoConfilcts;
        }

        /// <summary>
        /// Two non-delete actions conflict only when both are property changes of the same element,
        /// so list actions never conflict with each other here. The newer change survives and a tie
        /// keeps the target. For example, a target rename at 10:00 and a base rename at 10:05 give
        /// NeedIgnoreTarget.
        /// </summary>
        private static ActionMergeResult MergeOtherWithOther(IAction targetAction, IAction baseAction)
        {
            IPropertyChangeAction targetPcAction = targetAction as IPropertyChangeAction;
            IPropertyChangeAction basePcAction = baseAction as IPropertyChangeAction;

            if (targetPcAction != null && basePcAction != null
                && targetPcAction.ElementId == basePcAction.ElementId)
            {
                if (targetPcAction.TimeStamp < basePcAction.TimeStamp)
                {
                    return ActionMergeResult.NeedIgnoreTarget;
                }
                else
                {
                    return ActionMergeResult.NeedRemoveBase;
                }
            }
            return ActionMergeResult.NoConfilcts;
        }

        /// <summary>
        /// Two deletes never conflict, even of the same element.
        /// </summary>
        private static ActionMergeResult MergeDeleteWithDelete(IAction targetAction, IAction baseAction)
        {
            return ActionMergeResult.NoConfilcts;
        }
    }
}
