/*
 * Keeps the project tree's selection and the application context's selected item in step, in both
 * directions. The constructor subscribes to both sides, then pushes the context's current
 * selection into the tree.
 */
using System;
using LanveRo.Model;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    public class ProjectTreeAndContextMediator
    {
        public ProjectTreeAndContextMediator(ProjectTreeViewModel projectTree, ApplicationContext context)
        {
            ProjectTree = projectTree;
            Context = context;

            ProjectTree.SelectedItemChanged += ProjectTreeOnSelectedItemChanged;
            Context.SelectedItemChanged += ContextOnSelectedItemChanged;

            ProjectTree.SelectModel(Context.SelectedItem);

        }

        public ProjectTreeViewModel ProjectTree { get; private set; }
        public ApplicationContext Context { get; private set; }

        private void ContextOnSelectedItemChanged(object sender, EventArgs eventArgs)
        {
            ProjectTree.SelectModel(Context.SelectedItem);
        }

        private void ProjectTreeOnSelectedItemChanged(object sender, EventArgs eventArgs)
        {
            // who is selected ?

            object o;
            // Picks the most specific selection: MST, then run, then merge set, then analysis. If
            // nothing is selected, or the pick is not an IProjectItemModel, the context receives
            // null.
            o = ProjectTree.SelectedMST;
            if (o == null)
                o = ProjectTree.SelectedRun;
            if (o == null)
                o = ProjectTree.SelectedMergeSet;

            if (o == null)
                o = ProjectTree.SelectedAnalysis;

            Context.SelectedItem = o as IProjectItemModel;
        }
    }
}
