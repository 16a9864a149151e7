namespace AffinityAnalysis.ViewModel.DataSelection
{
    using LanveRo.Model;
    using BrinoZo.UndoRedo;

    /// <summary>
    /// Initializes the selected item of the <see cref="ApplicationContext"/> with the given
    /// <see cref="IProjectItemModel"/>.
    /// </summary>
    public class InitializeContextSelectionCommand : BaseUndoableCommand
    {
        private readonly ApplicationContext _context;

        private readonly IProjectItemModel _newSelection;

        /// <summary>
        /// Filled only by Execute, so Undo before Execute sets the selection to null.
        /// </summary>
        private IProjectItemModel _oldSelection;

        /// <summary>
        /// Initializes a new instance of the <see cref="InitializeContextSelectionCommand"/> class.
        /// </summary>
        /// <param name="context">The <see cref="ApplicationContext"/> to operate on.</param>
        /// <param name="newSelection">The new <see cref="IProjectItemModel"/> of the <see cref="ApplicationContext"/> to set.</param>
        public InitializeContextSelectionCommand(ApplicationContext context, IProjectItemModel newSelection)
        {
            _context = context;
            _newSelection = newSelection;
        }

        /// <summary>
        /// Gets the description of the command. Used in the undo stack view.
        /// </summary>
        public override string CommandDescription
        {
            get { return "Application Context Initialization"; }
        }

        /// <summary>
        /// Executes this command.
        /// </summary>
        public override void Execute()
        {
            // Keeps the earlier selection so Undo can put it back.
            _oldSelection = _context.SelectedItem;
            _context.SelectedItem = _newSelection;
        }

        /// <summary>
        /// Reverts (undo) the effects of this command.
        /// </summary>
        public override void Undo()
        {
            _context.SelectedItem = _oldSelection;
        }

        /// <summary>
        /// Specifies whether actually made any changes through its execution.
        /// </summary>
        public override bool MakesDirty
        {
            // Only changes the selection, so executing it does not mark the project as changed.
            get { return false; }
        }
    }
}
