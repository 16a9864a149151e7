/*
 * Attached properties that generate DataGrid text columns from a sequence of column view models,
 * optionally configuring each column through a DataGridColumnSettings object loaded from a
 * template. Changing DisplayColumns or ColumnSettingsTemplate first removes the columns generated
 * last time and then builds new ones. The generated list and each column's settings object are
 * kept in private attached properties, so the next release can find them. Unloading the grid
 * removes the generated columns and shuts down their settings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LanbeLix.Grid
{
    public class DataGridColumns : DependencyObject
    {
        #region private attached properties

        /// <summary>
        /// Holds the per-column DataGridColumnSettings created from the template, kept so that
        /// release can call Shutdown on it and detach it.
        /// </summary>
        private static readonly DependencyProperty DataGridColumnSettingsProperty = DependencyProperty.RegisterAttached("DataGridColumnSettings", typeof(DataGridColumnSettings), typeof(DataGridColumns));
        private static DataGridColumnSettings GetDataGridColumnSettings(DataGridColumn column)
        {
            return column.GetValue(DataGridColumnSettingsProperty) as DataGridColumnSettings;
        }
        private static void SetDataGridColumnSettings(DataGridColumn column, DataGridColumnSettings settings)
        {
            column.SetValue(DataGridColumnSettingsProperty, settings);
        }

        /// <summary>
        /// Holds the columns this class added to a grid. Release removes only these, so columns
        /// declared elsewhere on the grid stay.
        /// </summary>
        private static readonly DependencyProperty DataGridGeneratedColumnsProperty =
            DependencyProperty.RegisterAttached("DataGridGeneratedColumns", typeof(IEnumerable<DataGridColumn>), typeof(DataGridColumns));
        private static IEnumerable<DataGridColumn> GetDataGridGeneratedColumns(DataGrid dataGrid)
        {
            return dataGrid.GetValue(DataGridGeneratedColumnsProperty) as IEnumerable<DataGridColumn>;
        }
        private static void SetDataGridGeneratedColumns(DataGrid dataGrid, IEnumerable<DataGridColumn> generatedColumns)
        {
            dataGrid.SetValue(DataGridGeneratedColumnsProperty, generatedColumns);
        }
        #endregion


        /// <summary>
        /// Setting this rebuilds the generated columns. A null value removes them and creates none.
        /// </summary>
        public static readonly DependencyProperty DisplayColumnsProperty =
            DependencyProperty.RegisterAttached("DisplayColumns", typeof(IEnumerable<IDataGridColumnSettingsViewModel>), typeof(DataGridColumns), new PropertyMetadata(null, DisplayColumnsPropertyChanged));
        public static void SetDisplayColumns(DataGrid dataGrid, IEnumerable<IDataGridColumnSettingsViewModel> columns)
        {
            dataGrid.SetValue(DisplayColumnsProperty, columns);
        }
        public static IEnumerable<IDataGridColumnSettingsViewModel> GetDisplayColumns(DataGrid dataGrid)
        {
            return dataGrid.GetValue(DisplayColumnsProperty) as IEnumerable<IDataGridColumnSettingsViewModel>;
        }

        /// <summary>
        /// Each generated column carries the view model it was built from.
        /// </summary>
        public static readonly DependencyProperty ColumnViewModelProperty =
            DependencyProperty.RegisterAttached("ColumnViewModel", typeof(object), typeof(DataGridColumns), new PropertyMetadata(null));
        public static void SetColumnViewModel(DependencyObject element, object value)
        {
            element.SetValue(ColumnViewModelProperty, value);
        }
        public static object GetColumnViewModel(DependencyObject element)
        {
            return element.GetValue(ColumnViewModelProperty);
        }

        private static void DisplayColumnsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGrid dataGrid = d as DataGrid;
            if (dataGrid == null)
            {
                // The property is valid only on a DataGrid; on any other object, applying the
                // value throws.
                throw new ArgumentException("DisplayColumns attached property can only be attached on a DataGrid");
            }

            UpdateDataGrid(dataGrid);
        }

        private static void DataGridOnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // This handler is only ever subscribed on DataGrids, so the cast holds.
            DataGrid dataGrid = (DataGrid)sender;

            ReleaseDataGridFromGeneratedColumns(dataGrid);
        }

        #region attached property UpdateDataGrid logic
        private static void UpdateDataGrid(DataGrid dataGrid)
        {
            // Releasing first also unsubscribes Unloaded, so the subscription below never leaves a
            // second handler attached.
            ReleaseDataGridFromGeneratedColumns(dataGrid);

            IEnumerable<IDataGridColumnSettingsViewModel> columnViewModels = GetDisplayColumns(dataGrid);
            DataTemplate columnDataTemplate = GetColumnSettingsTemplate(dataGrid);
            // With neither view models nor a template there is nothing to build, so the grid stays
            // released and unsubscribed.
            if (columnViewModels != null || columnDataTemplate != null)
            {
                dataGrid.Unloaded += DataGridOnUnloaded;
                CreateColumns(dataGrid, columnViewModels, columnDataTemplate);
            }
        }
        #endregion

        #region attached property ColumnSettingsTemplate
        public static readonly DependencyProperty ColumnSettingsTemplateProperty = DependencyProperty.RegisterAttached("ColumnSettingsTemplate", typeof(DataTemplate), typeof(DataGridColumns), new PropertyMetadata(null, ColumnSettingsTemplateChanged));
        public static void SetColumnSettingsTemplate(DataGrid dataGrid, DataTemplate columnSettingsTemplate)
        {
            dataGrid.SetValue(ColumnSettingsTemplateProperty, columnSettingsTemplate);
        }

        public static DataTemplate GetColumnSettingsTemplate(DataGrid dataGrid)
        {
            return dataGrid.GetValue(ColumnSettingsTemplateProperty) as DataTemplate;
        }

        private static void ColumnSettingsTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGrid dataGrid = d as DataGrid;
            if (dataGrid == null)
            {
                throw new ArgumentException("ColumnSettingsTemplate attached property can only be attached on a DataGrid");
            }

            ReleaseDataGridFromGeneratedColumns(dataGrid);

            IEnumerable<IDataGridColumnSettingsViewModel> viewModels = GetDisplayColumns(dataGrid);
            // The new template is taken from the event args. Unlike UpdateDataGrid, this path
            // subscribes Unloaded and records a column list even when both values are null; in
            // that case the list is empty.
            DataTemplate dataTemplate = e.NewValue as DataTemplate;
            dataGrid.Unloaded += DataGridOnUnloaded;
            CreateColumns(dataGrid, viewModels, dataTemplate);
        }

        /// <summary>
        /// Each view model becomes one DataGridTextColumn. Indices are applied in sequence, so view
        /// models with indices 0, 1 and -1 end up at positions 0, 1 and the end. An index beyond
        /// the current column count makes Insert throw.
        /// </summary>
        private static void CreateColumns(DataGrid dataGrid, IEnumerable<IDataGridColumnSettingsViewModel> columnViewModels, DataTemplate columnDataTemplate)
        {
            List<DataGridColumn> generatedColumns = new List<DataGridColumn>();
            if (columnViewModels != null)
            {
                foreach (IDataGridColumnSettingsViewModel viewModel in columnViewModels)
                {
                    DataGridTextColumn column = new DataGridTextColumn();
                    column.SetValue(ColumnViewModelProperty, viewModel);
                    if (columnDataTemplate != null)
                    {
                        // LoadContent builds a fresh object tree on each call, so every column
                        // gets its own settings instance. The template's root must itself be a
                        // DataGridColumnSettings, or creation throws.
                        DataGridColumnSettings dataGridColumnSettings = columnDataTemplate.LoadContent() as DataGridColumnSettings;
                        if (dataGridColumnSettings == null)
                        {
                            throw new Exception("DataGrid column's template must be directly containing a DataGridColumnSettings object");
                        }
                        // Setup receives the column together with its view model. The settings
                        // object is then stored on the column for the later Shutdown.
                        dataGridColumnSettings.Setup(column, viewModel);
                        SetDataGridColumnSettings(column, dataGridColumnSettings);
                    }

                    if (viewModel.ColumnIndex < 0)
                    {
                        dataGrid.Columns.Add(column);
                    }
                    else
                    {
                        dataGrid.Columns.Insert(viewModel.ColumnIndex, column);
                    }

                    generatedColumns.Add(column);
                }
            }

            // The list is recorded even when empty and replaces the previous list that release has
            // just processed.
            SetDataGridGeneratedColumns(dataGrid, generatedColumns);
        }

        /// <summary>
        /// Removes only the recorded columns, shuts down and detaches their settings, and drops the
        /// Unloaded handler. The recorded list is left on the grid, so a second call finds the
        /// columns already gone and their settings cleared, and does no further work.
        /// </summary>
        private static void ReleaseDataGridFromGeneratedColumns(DataGrid dataGrid)
        {
            IEnumerable<DataGridColumn> generatedColumns = GetDataGridGeneratedColumns(dataGrid);

            if (generatedColumns != null)
            {
                foreach (DataGridColumn dataGridColumn in generatedColumns)
                {
                    dataGrid.Columns.Remove(dataGridColumn);

                    DataGridColumnSettings dataGridColumnSettings = GetDataGridColumnSettings(dataGridColumn);

                    if (dataGridColumnSettings != null)
                    {
                        dataGridColumnSettings.Shutdown();
                        SetDataGridColumnSettings(dataGridColumn, null);
                    }
                }
            }

            dataGrid.Unloaded -= DataGridOnUnloaded;
        }

        #endregion
    }
}
