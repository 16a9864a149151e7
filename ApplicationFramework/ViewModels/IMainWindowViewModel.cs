/*
 * Exposes the main window's closing command, which receives cancelable CancelEventArgs.
 */
using System.ComponentModel;
using BrinoZo;

namespace ApplicationFramework.ViewModels
{
    public interface IMainWindowViewModel
    {
        AsyncCommand<CancelEventArgs> ClosingCommand { get; }
    }
}
