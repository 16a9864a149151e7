using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Data;

namespace AffinityAnalysis.ViewModel.CompareResults
{
    /// <summary>
    /// Defines a grid column for MergeSetcompareViewmodel
    /// </summary>
    public class MergeSetCompareViewModelColumn : ICompareGridColumnInfo
    {
        private MergeSetCompareViewModelColumn(string name, string bindingPath, string tooltip, bool isReadonly, string stringFormat)
        {
            Caption = name;
            BindingPath = bindingPath;
            IsReadOnly = isReadonly;
            BindingStringFormat = stringFormat;
            // An empty tooltip is turned into null so that the header shows no empty tooltip.
            HeaderTooltip = string.IsNullOrEmpty(tooltip) ? null : tooltip;
        }

        /// <summary>
        /// The column caption.
        /// </summary>
        public string Caption
        {
            get; private set;
        }

        /// <summary>
        /// Gets the property path to data within <see cref="MergeSetCompareViewModel"/> instances.
        /// </summary>
        public string BindingPath
        {
            get; private set;
        }
        
        /// <summary>
        /// Whether column is read only.
        /// </summary>
        public bool IsReadOnly
        {
            get; private set;
        }

        /// <summary>
        /// Same as <see cref="BindingPath"/>.
        /// </summary>
        public string PrettyBindingPath
        {
            get { return BindingPath; }
        }

        /// <summary>
        /// Property Path for Column sorting = "".
        /// </summary>
        public string SortMemberPath
        {
            // An empty sort path means the grid cannot sort by these columns.
            get { return string.Empty;  }
        }

        /// <summary>
        /// The string format of the data column to apply.
        /// </summary>
        public string BindingStringFormat
        {
            get; private set;
        }

        /// <summary>
        /// The tooltip to display at the column header
        /// </summary>
        public string HeaderTooltip
        {
            get; private set;
        }

        /// <summary>
        /// Gets the sort index of the column;
        /// -1 = column is sorted in a custom order by default
        /// </summary>
        public int ColumnIndex 
        {
            get { return -1; }
        }

        /// <summary>
        /// If the column is readonly then the binding is OneWay, otherwise TwoWay
        /// </summary>
        public BindingMode Mode
        {
            get
            {
                // Read-only columns bind one way, so the grid never writes back into the view
                // model.
                if (IsReadOnly)
                {
                    return BindingMode.OneWay;
                }
                return BindingMode.TwoWay;
            }
        }

        /// <summary>
        /// Creates an instance of this class that allows data binding to <see cref="MergeSetCompareViewModel"/> instances.
        /// </summary>
        /// <typeparam name="T">The type of the bound property</typeparam>
        /// <param name="name">The name of the column.</param>
        /// <param name="bindingExpressionForContext">The expression by which to identify the property to bind to.</param>
        /// <param name="tooltip">The tooltip to display at the column header</param>
        /// <param name="isReadonly">Whether the column is readonly or not.</param>
        /// <param name="stringFormat">the string format of the data column to apply</param>
        /// <returns></returns>
        public static MergeSetCompareViewModelColumn Create<T>(string name, Expression<Func<MergeSetCompareViewModel, T>> bindingExpressionForContext, string tooltip = null, bool isReadonly = true, string stringFormat = "G5")
        {
            var bindingPath = GetBindingPath(bindingExpressionForContext);
            return new MergeSetCompareViewModelColumn(name, bindingPath, tooltip, isReadonly, stringFormat);
        }

        private static string GetBindingPath<T>(Expression<Func<MergeSetCompareViewModel, T>> expression)
        {
            List<string> path = new List<string>();

            Expression currentExpression = expression.Body;
            MemberExpression memberExpression;
            // The chain is walked from the last member back to the lambda parameter. For example,
            // m => m.A.B gives "A.B"; a body that is not a member access, such as a method call or
            // a conversion, ends the walk early and gives a shorter or empty path.
            while ((memberExpression = currentExpression as MemberExpression) != null)
            {
                string propertyName = memberExpression.Member.Name;
                currentExpression = memberExpression.Expression;
                // Each name is inserted at the front because the walk starts from the last member.
                path.Insert(0, propertyName);
            }

            return string.Join(".", path);
        }
    }
}
