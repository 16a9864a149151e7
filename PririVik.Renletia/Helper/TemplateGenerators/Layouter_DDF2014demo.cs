/*
 * Builds a demo layout: one tray holding four 24-capillary arrays, with each array split into two
 * dilution series of twelve steps. Every capillary gets an aptamer target annotation, a
 * dilution-series annotation and a concentration ligand annotation. Each created object is added
 * to the caller's list so that all of them can be saved together. Concentration annotations are
 * shared per dilution step across arrays, so only twelve are created in total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using System.Collections.Concurrent;
using Types = PririVik.Renletia.DataModel.Types;

namespace PririVik.Renletia.Helper.TemplateGenerators
{
    public static class Layouter_DDF2014demo
    {
        public static tContainer GenerateTray_TwoAmpAptamerDilutionSeriesPerArray( ref List<RenletiaBase> objToBeSaved ) {
            if ( objToBeSaved == null )
                objToBeSaved = new List<RenletiaBase>();


            // Tray
            var tray = new tContainer() { ContainerType = Types.sContainerType.ContainerTypes.Dt_A4, Caption = "Tray", ParentContainer = null, IndexOnParentContainer = 0 };
            objToBeSaved.Add( tray );

            // AMP
            var ligand_AMP = new Annotation() { Caption = "Aptamer", NumericValue = 200.0E-6, AnnotationType = Types.AnnotationType.AnnotationTypes.mM, AnnotationRole = Types.AnnotationRole.AnnotationRoles.target };
            // Created once and attached to all 96 capillaries, so a single shared annotation is
            // saved.
            objToBeSaved.Add( ligand_AMP );

            // Annotations for conecentration gradient of AMP
            var gradientAnnotationTable = new ConcurrentDictionary<Int32, Annotation>();

            // x 4 arrays
            for ( int idxArray = 0; idxArray < 4; idxArray++ ) {
                // idxArray 0 to 3 yields row letters A to D, used in the array and capillary
                // captions.
                char rowName = "ABCDEFGHIJKLMNOP"[idxArray];

                // generate array and capillaries
                List<RenletiaBase> arrayAndCapillaries = null;
                // A null list is passed so GenerateChip creates it, collecting only this array's
                // chip and 24 capillaries for the caption and annotation pass below.
                var array = ContainerTemplates.GenerateChip( ref arrayAndCapillaries, sContainerType.ContainerTypes.Cc_AZ002, sContainerType.ContainerTypes.Cap_AZ002, 0, 24 );
                array.Caption = String.Format( "Row {0}", rowName );
                // GenerateChip creates the array with no parent, so it is attached to the tray
                // here.
                array.ParentContainer = tray;
                array.IndexOnParentContainer = idxArray;



                objToBeSaved.AddRange( arrayAndCapillaries );

                // DilutionSeries-annotation for all capillaries of same array
                var dilutionSeries_Annotation_FirstDilutionSeries = new Annotation() { Caption = "DilutionSeries #" + (idxArray * 2 + 1), AnnotationType = Types.AnnotationType.AnnotationTypes.text, AnnotationRole = Types.AnnotationRole.AnnotationRoles.dilutionseries };
                // Series numbers run 1 to 8 across the tray; for example, array index 2 gets
                // series 5 and 6.
                var dilutionSeries_Annotation_SecondDilutionSeries = new Annotation() { Caption = "DilutionSeries #" + (idxArray * 2 + 2), AnnotationType = Types.AnnotationType.AnnotationTypes.text, AnnotationRole = Types.AnnotationRole.AnnotationRoles.dilutionseries };

                // cyle through all 24 capillaries of an array
                foreach ( var currCapillary in arrayAndCapillaries.OfType<tCapillary>().OrderBy( c => c.IndexOnParentContainer ).ToList() ) {
                    // capilary caption
                    currCapillary.Caption = String.Format( "{0}{1:D2}", rowName, currCapillary.IndexOnParentContainer + 1 );

                    // caps gets same aptamer-annotation no matter which dilition series is on it
                    currCapillary.AddAnnotation( ligand_AMP );

                    // Annotations for first set of capillaries ( #01 - #12)
                    if ( currCapillary.IndexOnParentContainer < 12 )
                        currCapillary.AddAnnotation( dilutionSeries_Annotation_FirstDilutionSeries );
                    else
                        currCapillary.AddAnnotation( dilutionSeries_Annotation_SecondDilutionSeries );

                    // The concentrations of #1 ... #12 dilution step sure differ but not the capillaries within one dilution step (which should share one stock solution!)
                    int idxDilutionStep = (currCapillary.IndexOnParentContainer % 12);
                    // GetOrAdd creates an annotation only for a step not yet in the table, so
                    // capillaries with the same step on any array share one. The concentration
                    // halves with each step: capillary index 15 gives step 3, and 5.0 × 0.125 =
                    // 0.625 mM.
                    var gradientAnnotation = gradientAnnotationTable.GetOrAdd( idxDilutionStep, key => new Annotation() { Caption = "AMP", NumericValue = 5.0 * Math.Pow( 0.5, idxDilutionStep ), AnnotationType = Types.AnnotationType.AnnotationTypes.mM, AnnotationRole = Types.AnnotationRole.AnnotationRoles.ligand } );
                    currCapillary.AddAnnotation( gradientAnnotation );
                }

            }

            // Added after the loop because the shared step annotations span all arrays, and each
            // must enter the list only once.
            objToBeSaved.AddRange( gradientAnnotationTable.Values );

            return tray;
        }
    }
}
