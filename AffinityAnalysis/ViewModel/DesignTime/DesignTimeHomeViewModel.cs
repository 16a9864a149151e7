/*
 * Provides a main project view model for designer previews, built on a design-time project
 * manager, a fake data selection mediator, a command that does nothing and a property fixed to
 * true.
 */
using System;
using System.Threading.Tasks;
using ApplicationFramework.DesignTime;
using BrinoZo;
using BrinoZo.PropertyWrapper;


namespace AffinityAnalysis.ViewModel.DesignTime
{
    public class DesignTimeHomeViewModel : MainProjectViewModel, IFinishableDesignTimeViewModel
    {
        private readonly bool _initializeFactoryFlag = AffinityAnalysisDesignTimeHelper.RequestForGlobalFactoryInitialization();

        public DesignTimeHomeViewModel()
            : base(new DesignTimeProjectManager(), new FakeProjectDataSelectionMediator(), new DelegateCommand(() => { }), new ConstReadOnlyProperty<bool>(true))
        {
        }

        #region IFinishableDesignTimeViewModel Members

        public bool FinishedByDesigner { get; set; }

        /// <summary>
        /// Closes before requesting global factory shutdown, pairing with the initialization
        /// requested by the field initializer.
        /// </summary>
        public async Task FinishAsync()
        {
            await Close();

            AffinityAnalysisDesignTimeHelper.RequestForGlobalFactoryShutdown();
        }

        #endregion
    }
}
