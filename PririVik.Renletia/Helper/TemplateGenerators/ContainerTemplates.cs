using System;
using System.Collections.Generic;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using Types = PririVik.Renletia.DataModel.Types;

namespace PririVik.Renletia.Helper.TemplateGenerators
{
    /// <summary>
    /// Static helpers that build container trees as flat lists of unsaved objects; parent links are
    /// set on the objects, so the caller decides when and in what order everything is persisted.
    /// </summary>
    public static class ContainerTemplates
    {
        /// <summary>
        /// Generate arrays and the according capillaries
        /// </summary>
        /// <param name="objToBeSaved">
        /// Objects which shall be saved later (typically higher level) are passed by-reference to this method so that new objects
        /// can be added within this method (in-time) when they are created.
        /// </param>
        /// <param name="idxFirstCapillary">Index of first capillary which shall be generated</param>
        /// <param name="numCapillaries">Number of capillaries to be generated on chip</param>
        /// <returns>The generated chip container</returns>
        public static tContainer GenerateChip( ref List<RenletiaBase> objToBeSaved, Types.sContainerType chipType, sContainerType capillaryType, Int32 idxFirstCapillary, UInt32 numCapillaries ) {
            if ( chipType == null )
                chipType = Types.sContainerType.ContainerTypes.Cc_AK002;
            // Capillaries occupy indices idxFirstCapillary up to idxFirstCapillary +
            // numCapillaries - 1, so their sum must not exceed the chip's MaxChildCount; e.g.
            // start 0 with 24 capillaries needs a MaxChildCount of at least 24.
            if ( ( idxFirstCapillary + numCapillaries ) > chipType.MaxChildCount )
                throw new Exception( "Layoutgenerator.GenerateChip: Number of requested child capillaries is bigger than allowed number of children on array." );
            // A null list is replaced by a new one, which reaches the caller only because the
            // parameter is passed by ref.
            if ( objToBeSaved == null )
                objToBeSaved = new List<RenletiaBase>();

            if ( capillaryType == null )
                capillaryType = sContainerType.ContainerTypes.Cap_AK002;

            // Array
            var chip = new tContainer() { ContainerType = chipType, Caption = "Array", ParentContainer = null, IndexOnParentContainer = 0 };
            // The chip is added before its capillaries, so a list saved in order holds each parent
            // ahead of its children.
            objToBeSaved.Add( chip );
            // Capillaries
            for ( int idxCap = idxFirstCapillary; idxCap < ( idxFirstCapillary + numCapillaries ); idxCap++) {
                // Captions count from one while indices count from zero, so index 0 becomes "Cap
                // #01".
                var cap = new tCapillary {
                    ContainerType = capillaryType,
                    Caption = String.Format( "Cap #{0:D2}", idxCap + 1 ),
                    ParentContainer = chip,
                    IndexOnParentContainer = idxCap
                };
                objToBeSaved.Add( cap );
            }

            return chip;
        }

        /// <summary>
        /// Generate a tray with chips and the according capillaries
        /// </summary>
        /// <param name="objToBeSaved">
        /// Objects which shall be saved later (typically higher level) are passed by-reference to this method so that new objects
        /// can be added within this method (in-time) when they are created.
        /// </param>
        /// <param name="idxFirstChip">Index of first chip which shall be generated</param>
        /// <param name="idxFirstCapillary">Index of first capillary which shall be generated on each chip</param>
        /// <returns>The generated tray container</returns>
        public static tContainer GenerateTray( ref List<RenletiaBase> objToBeSaved, Types.sContainerType trayType, Types.sContainerType chipType, Types.sContainerType capillaryType, int idxFirstChip, int idxFirstCapillary, UInt32 numberOfChips, UInt32 numberOfCapillariesPerChip ) {
            if ( trayType == null )
                trayType = Types.sContainerType.ContainerTypes.Dt_A4;
            // Unlike GenerateChip, negative start indices are rejected here before any object is
            // created.
            if ( ( idxFirstCapillary < 0 ) || ( idxFirstChip < 0 ) )
                throw new Exception( "Layoutgenerator.GenerateTray: Chip or capillary index below 0 is forbidden" );
            // Only the chip count is checked against the tray; the capillary count is checked per
            // chip inside GenerateChip.
            if ( ( idxFirstChip + numberOfChips ) > trayType.MaxChildCount )
                throw new Exception( "Layoutgenerator.GenerateTray: Number of requested child chip is bigger than allowed number of children on tray." );
            if ( objToBeSaved == null )
                objToBeSaved = new List<RenletiaBase>();

            // This capillary default differs from the one GenerateChip would pick, and because a
            // non-null type is always passed down, GenerateChip's own default is never used from
            // here.
            if ( capillaryType == null )
                capillaryType = Types.sContainerType.ContainerTypes.Cap_K002;

            // Tray
            var tray = new tContainer() { Caption = "Tray " + trayType, ContainerType = trayType, ParentContainer = null, IndexOnParentContainer = 0 };
            objToBeSaved.Add( tray );
            // Array
            for ( int idxChip = idxFirstChip; idxChip < ( idxFirstChip + numberOfChips ); ++idxChip ) {
                // GenerateChip appends to the same list and creates each chip as a root, so
                // parent, index and caption are overwritten just after it returns.
                var chip = GenerateChip( ref objToBeSaved, chipType, capillaryType, idxFirstCapillary, numberOfCapillariesPerChip );
                chip.ParentContainer = tray;
                chip.IndexOnParentContainer = idxChip;
                chip.Caption = "Chip #" + ( idxChip + 1 );
            }


            return tray;
        }

    }

}
