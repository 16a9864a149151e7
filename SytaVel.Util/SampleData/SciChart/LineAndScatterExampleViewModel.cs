/*
 * Fits a cubic polynomial to 21 fixed (x, y) points by least squares and exposes two chart series
 * over the same x values: the fitted curve and the raw points. The constructor runs Regression,
 * which fills the fitted x and y lists, then builds both series from those lists. The scatter
 * series therefore lies on the fitted x grid, with NaN wherever no raw point exists.
 */
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra.Double;
using SytaVel.Util.Util;
using SciChart.Charting.Model.DataSeries;

namespace SytaVel.Util.SampleData.SciChart
{
    public class LineAndScatterExampleViewModel : ViewModelBase
    {
        public IXyDataSeries<double, double> ScatterData
        {
            get
            {
                return _scatterData;
            }
            set
            {
                if (_scatterData == value)
                {
                    return;
                }

                _scatterData = value;
                OnPropertyChanged("ScatterData");
            }
        }

        public IXyDataSeries<double, double> FittedData
        {
            get
            {
                return _fittedData;
            }
            set
            {
                if (_fittedData == value)
                {
                    return;
                }
                
                _fittedData = value;
                OnPropertyChanged("FittedData");
            }
        }


        private IList<double> _xfitted;
        private IList<double> _yfitted;
        /// <summary>
        /// 21 pairs; x runs from 57 to 132 with repeats at 70 and 87, and all are whole numbers,
        /// which lets GetYScatterValues match them exactly against the fitted grid.
        /// </summary>
        private double[] _xRawData = new[] { 57d, 66d, 68d, 69d, 70d, 70d, 73d, 75d, 79d, 81d, 85d, 87d, 87d, 87d, 90d, 100d, 104d, 105d, 112d, 120d, 132d };
        private double[] _yRawData = new[] { 53d, 70d, 72d, 81d, 60d, 67d, 72d, 72d, 92d, 76d, 85d, 82d, 90d, 96d, 82d, 130d, 194d, 198d, 208d, 231d, 231d };

        private IXyDataSeries<double, double> _scatterData;
        private IXyDataSeries<double, double> _fittedData;

        public LineAndScatterExampleViewModel()
        {
            GenerateData();
        }

        /// <summary>
        /// The lists must exist before Regression, which appends to them. The series go into the
        /// backing fields, so no change notification is raised.
        /// </summary>
        private void GenerateData()
        {
            _xfitted = new List<double>();
            _yfitted = new List<double>();
            Regression(_xRawData, _yRawData, 3);

            _scatterData = new XyDataSeries<double, double>();
            _fittedData = new XyDataSeries<double, double>();

            var yScatterData = GetYScatterValues(_xfitted, _xRawData, _yRawData);

            _scatterData.Append(_xfitted, yScatterData);
            _fittedData.Append(_xfitted, _yfitted);
        }

        /// <summary>
        /// An x that occurs more than once yields only its first y value. For example, 87 yields 82,
        /// so this sequence has exactly one value for each entry of xFitted.
        /// </summary>
        private IEnumerable<double> GetYScatterValues(IList<double> xFitted, IList<double> xRaw, IList<double> yRaw)
        {
            foreach(var val in xFitted)
            {
                if (xRaw.Contains(val))
                {
                    for (int i = 0; i < xRaw.Count; i++)
                    {
                        var val2 = xRaw[i];
                        if (val2 == val)
                        {
                            yield return yRaw[i];
                            break;
                        }
                    }
                }
                else
                {
                    // With the grid 57 to 132 (76 values) and 18 distinct raw x values, 58 entries
                    // become NaN.
                    yield return double.NaN;
                }
            }
        }

        /// <summary>
        /// Solves the normal equations a = (XᵀX)⁻¹XᵀY, where X has a column of ones followed by
        /// columns x, x², …, x^degree, so a[i] is the coefficient of x^i. It then evaluates the
        /// polynomial at min(x), min(x)+1, … up to max(x) and appends each pair to the fitted
        /// lists: 57 to 132, 76 points, for this data. A second call appends another run to the
        /// same lists.
        /// </summary>
        public void Regression(double[] xdata, double[] ydata, int degree)
        {
            var n = xdata.Length;

            var a = new double[degree + 1];

            var Y = new DenseMatrix(n, 1, ydata);
            var X = new DenseMatrix(n, degree + 1);

            var Xi = FilledArray(n, 1);

            X.SetColumn(0, Xi);

            for (int i = 0; i < degree; i++)
            {
                X.SetColumn(i + 1, RaisePower(xdata, i + 1));
            }

            a = X.Transpose().Multiply(X).Inverse().Multiply(X.Transpose().Multiply(Y)).Column(0).ToArray();

            var p = xdata.Min();

            // Steps by exactly 1, so from an integer start every p is a whole number and compares
            // exactly with the raw x values.
            while (p <= xdata.Max())
            {
                var temp = 0.0;
                for (int i = 0; i < a.Length; i++)
                {
                    temp += a[i] * System.Math.Pow(p, i);
                }
                _xfitted.Add(p);
                _yfitted.Add(temp);
                p += 1;
            }
        }

        /// <summary>
        /// Supplies the all-ones column that produces the constant term a[0].
        /// </summary>
        private double[] FilledArray(int length, double value)
        {
            var result = new double[length];
            for(var i = 0; i < length; i++)
            {
                result[i] = value;
            }
            return result;
        }

        /// <summary>
        /// GetLength(0) is the length of this one-dimensional array; each element is raised to the
        /// power separately.
        /// </summary>
        private double[] RaisePower(double[] data, int power)
        {
            var result = new double[data.GetLength(0)];

            for(var i = 0; i < data.GetLength(0); i++)
            {
                result[i] = System.Math.Pow(data[i], power);
            }
            return result;
        }
    }
}
