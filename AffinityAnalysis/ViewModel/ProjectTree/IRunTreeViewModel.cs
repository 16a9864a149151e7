/*
 * A run node in the project tree with its measurement settings, color, expand state and MST child
 * nodes. MSTPower is a string, while the excitation power and the temperatures are doubles.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using LanveRo.Model;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    public interface IRunTreeViewModel : IDisposable
    {
        string Name { get; }
        string FileSubHeader { get; }
        DateTime TimeStamp { get; }
        Color Color { get; set; }
        string AdditionalHeader { get; }
        double ExcitationPower { get; }
        string MSTPower { get; }
        double TemperatureMeasured { get; }
        double TemperatureSetpoint { get; }
        List<IMSTTreeViewModel> MSTs { get; }
        RunModel Model { get; }
        bool IsExpanded { get; set; }
    }
}
