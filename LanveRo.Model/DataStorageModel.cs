/*
 * Models a data storage by its file path, which also serves as its caption, plus a list of
 * experiments filled by other code. Each experiment takes its id and creation time from a
 * container, falls back to a caption built from that time, and collects runs without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.DataModel;

namespace LanveRo.Model
{
    public class DataStorageModel
    {
        public DataStorageModel(RenletiaBase.DataStorage dataStorage)
        {
            Experiments = new List<ExperimentModel>();

            PathToDataStorage = dataStorage.PathToDbFile;
        }

        public String PathToDataStorage { get; private set; }

        public List<ExperimentModel> Experiments { get; private set; }

        public String Caption
        {
            get { return PathToDataStorage; }
        }
    }

    public class ExperimentModel
    {
        public readonly string GuidOfCorrespondingTopmostContainer;
        public readonly String Caption;
        public readonly String Detail;
        public readonly IReadOnlyList< RunModel > Runs;
        public readonly int? ExperimentNumber;
        public readonly DateTime UtcTimestamp = DateTime.MinValue;

        public ExperimentModel( tContainer renletiaContainer, String caption, String detail, int? experimentNumber )
        {
            ExperimentNumber = experimentNumber;
            GuidOfCorrespondingTopmostContainer = renletiaContainer.SqlId;
            // The field initializer for _runs has already run, so the wrapper is not null and
            // shows runs added later.
            Runs = _runs.AsReadOnly();
            Detail = detail;
            if ( String.IsNullOrWhiteSpace( caption ) )
            {
                // Invariant culture keeps the caption format fixed; only the time is converted to
                // local time.
                Caption = String.Format( CultureInfo.InvariantCulture, "Experiment {0:yyyy/MM/dd HH:mm}", renletiaContainer.CreatedOn.ToLocalTime() );
            }
            else
            {
                Caption = caption;
            }
            UtcTimestamp = renletiaContainer.CreatedOn;
        }

        private readonly List< RunModel > _runs = new List< RunModel >();
        public void AddRun( RunModel runModel )
        {
            // Duplicates are judged by List.Contains, which uses RunModel's Equals.
            if ( _runs.Contains( runModel ) )
            {
                return;
            }
            _runs.Add( runModel );
        }
    }
}
