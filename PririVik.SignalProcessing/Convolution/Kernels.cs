using System;
using System.Collections.Generic;
using System.Linq;
using Extreme.Mathematics;
using Extreme.Mathematics.LinearAlgebra;

namespace PririVik.SignalProcessing.Convolution
{
	/// <summary>
	/// Builds sampled Gaussian smoothing and derivative kernels and convolves traces with them,
	/// keeping the output the same length as the input.
	/// </summary>
	public static class Kernels
	{
		private const double
			Sigma0 = 0.5, // The experienced fluorescence noise range is about 6 data points. 
						  // The smoothing factor is determined by sigma0.
			Sigma1 = 1.7, // The experienced aggregation onset ranges over more than 30 data points.
						  // We detect strong changes in the fluorescence ( e.g. 50 RFU/K during the
						  // gradient of XYZ Triton ). For now using an amplitude of 50 RFU/K the
						  // sigma1 factor is 17 points to reach the threshold of 1 RFU/K.
			Sigma2 = 1.5; // The value 1.5 is a empirical value for the best signal over noise.
		
		public static Vector CreateKernelForSmoothing(double temperatureStep, double kernelSizeFactor = 3)
		{
			Func<double, double, double> gaußian = (x, sigma) =>
				Math.Exp(-x * x / 2 / sigma / sigma) / sigma / Math.Sqrt(2 * Math.PI);

			// Weights are divided by the sum of their absolute values (step power 0), so a
			// constant trace stays unchanged after smoothing.
			return CreateKernel(x => gaußian(x, Sigma0), temperatureStep, kernelSizeInCelsius: kernelSizeFactor * Sigma0, temperatureStepPowerForKernelNormalization: 0);
		}
		
		public static Vector CreateKernelForFirstDerivative(double temperatureStep, double sigma1 = Sigma1, double kernelSizeFactor = 3)
		{
			Func<double, double, double> gaußianDerivative = (x, sigma) =>
				-x / Math.Pow(sigma, 2) * (1 / (sigma * Math.Sqrt(2 * Math.PI))) * Math.Exp(-Math.Pow(x / sigma, 2) / 2);

			return CreateKernel(x => gaußianDerivative(x, sigma1), temperatureStep, kernelSizeInCelsius: kernelSizeFactor * sigma1, temperatureStepPowerForKernelNormalization: 1);
		}

		public static Vector CreateKernelForSecondDerivative(double temperatureStep, double kernelSizeFactor = 8)
		{
			Func<double, double, double, double> differenceOfGaußians = (x, sigma1, sigma2) =>
				(Math.Exp(-x * x / 2 / sigma1 / sigma1) / sigma1 - Math.Exp(-x * x / 2 / sigma2 / sigma2) / sigma2) / Math.Sqrt(2 * Math.PI);

			// Difference of two Gaussians (sigma 1.5 and 0.75) approximates a second-derivative
			// response; its extent follows Sigma2 only.
			return CreateKernel(x => differenceOfGaußians(x, Sigma2, 0.75), temperatureStep, kernelSizeInCelsius: kernelSizeFactor * Sigma2, temperatureStepPowerForKernelNormalization: 2);
		}

		private static Vector CreateKernel(Func<double, double> kernelFunction, double temperatureStep, double kernelSizeInCelsius, int temperatureStepPowerForKernelNormalization)
		{
			var kernel = new List<double>();
			
			// Negative side starts one step below zero so x = 0 is sampled once, by the second
			// loop; inserting at the front keeps x ascending.
			for (var x = -temperatureStep; x > -kernelSizeInCelsius/2; x -= temperatureStep)
			{
				kernel.Insert(0, kernelFunction(x));
			}
			for (var x = 0.0; x < kernelSizeInCelsius/2; x += temperatureStep)
			{
				kernel.Add(kernelFunction(x));
			}

			// Dividing the magnitude sum by step^power multiplies the weights by step^power, so
			// results are per sample step: with step 0.5 and power 1, weights summing to 1 in
			// magnitude end up summing to 0.5.
			var total = kernel.Select(Math.Abs).Sum() / Math.Pow(temperatureStep, temperatureStepPowerForKernelNormalization);
			kernel = kernel.Select(value => value / total).ToList();
	
			return Vector.Create((IList<double>)kernel);
		}

		public static IList<double> ApplyKernel(Vector kernel, IList<double> fResampled)
		{
			// A kernel longer than the data yields null; callers treat that as failure.
			if (fResampled.Count < kernel.Length)
			{
				return null;
			}
			DenseVector convolution;
			// Convolution calls into the numerics library are serialized through a shared lock.
			lock (ExtremeMathematics.Lock)
			{
				convolution = Extreme.Mathematics.Vector.Convolution((Vector)Vector.Create(fResampled), kernel);
			}
			// Full convolution has length n+k-1. Trim drops k samples from each end and repeats
			// the edge values (k+1)/2 times. Example: n=100, k=7 gives 106, a middle of 92, pads
			// of 4, so 100 values again.
			return Trim(convolution, kernel.Length, (kernel.Length + 1) / 2);
		}

		private static List<double> Trim(IList<double> vector, int skip, int pad)
		{
			var middle = vector.Count - 2 * skip;
			return Enumerable.Repeat(vector[skip], pad).Concat(vector.Skip(skip).Take(middle)).Concat(Enumerable.Repeat(vector[skip + middle - 1], pad)).ToList();
		}
	}
}
