/*
 * Maps linearly between a power percentage in the range 1–100 and a value that runs from a given
 * 1% endpoint to a 100% endpoint. Each forward conversion has an inverse conversion. The endpoints
 * may run in either direction.
 */
using System;

namespace PririVik.SignalProcessing {
	public static class DacValueConversion {
		public static UInt32 PowerPercentageToUInt32Value(double powerPercentage, UInt32 uintValueAtOnePercent, UInt32 uintValueAtHundredPercent) {
			if (Double.IsNaN(powerPercentage))
				throw new ArgumentOutOfRangeException("powerPercentage", "Should NOT be NaN !");
			if (powerPercentage < 1.0)
				throw new ArgumentOutOfRangeException("powerPercentage", "Can't convert power-percentages smaller than 1.0%");
			if (powerPercentage > 100.0)
				throw new ArgumentOutOfRangeException("powerPercentage", "Can't convert power-percentages larger than 100.0%");

			// Example: endpoints 100 and 1090, 50% gives round(49 * 990 / 99) + 100 = 590. A
			// descending pair (1090 at 1%, 100 at 100%) also stays within both endpoints, because
			// the negative product is added back onto the larger value.
			return (UInt32)(Math.Round((powerPercentage - 1.0) * ((double)uintValueAtHundredPercent - uintValueAtOnePercent) / 99.0) + uintValueAtOnePercent);
		}

		public static double UInt32ValueToPowerPercentage(UInt32 uintValueToBeConverted, UInt32 uintValueAtOnePercent, UInt32 uintValueAtHundredPercent) {
			// The range check accepts both orientations of the endpoints, and the error message
			// always lists the smaller endpoint first.
			if (uintValueAtOnePercent <= uintValueAtHundredPercent) {
				if (uintValueToBeConverted < uintValueAtOnePercent || uintValueToBeConverted > uintValueAtHundredPercent) {
					throw new ArgumentOutOfRangeException("uintValueToBeConverted", string.Format("UInt32 value to be converted ({0}) is not within the range of valid values ({1} - {2})",
						uintValueToBeConverted, uintValueAtOnePercent, uintValueAtHundredPercent));
				}
			} else {
				if (uintValueToBeConverted > uintValueAtOnePercent || uintValueToBeConverted < uintValueAtHundredPercent) {
					throw new ArgumentOutOfRangeException("uintValueToBeConverted", string.Format("UInt32 value to be converted ({0}) is not within the range of valid values ({1} - {2})",
						uintValueToBeConverted, uintValueAtHundredPercent, uintValueAtOnePercent));
				}
			}
			// Inverse of the UInt32 mapping: 590 with endpoints 100 and 1090 gives 490 * 99 / 990
			// + 1 = 50. If both endpoints are equal, the only accepted value gives 0/0, so the
			// result is NaN.
			return (((double)uintValueToBeConverted - uintValueAtOnePercent) * 99.0 / ((double)uintValueAtHundredPercent - uintValueAtOnePercent)) + 1.0;
		}

		public static double PowerPercentageToDoubleValue(double powerPercentage, double doubleValueAtOnePercent, double doubleValueAtHundredPercent) {
			if (Double.IsNaN(powerPercentage))
				throw new ArgumentOutOfRangeException("powerPercentage", "Should NOT be NaN !");
			if (powerPercentage < 1.0)
				throw new ArgumentOutOfRangeException("powerPercentage", "Can't convert power-percentages smaller than 1.0%");
			if (powerPercentage > 100.0)
				throw new ArgumentOutOfRangeException("powerPercentage", "Can't convert power-percentages larger than 100.0%");
			if (Double.IsNaN(doubleValueAtOnePercent))
				throw new ArgumentOutOfRangeException("doubleValueAtOnePercent", "Should NOT be NaN !");
			if (Double.IsInfinity(doubleValueAtOnePercent))
				throw new ArgumentOutOfRangeException("doubleValueAtOnePercent", "Should NOT be Infinity !");
			if (Double.IsNaN(doubleValueAtHundredPercent))
				throw new ArgumentOutOfRangeException("doubleValueAtHundredPercent", "Should NOT be NaN !");
			if (Double.IsInfinity(doubleValueAtHundredPercent))
				throw new ArgumentOutOfRangeException("doubleValueAtHundredPercent", "Should NOT be Infinity !");

			// Same formula as the UInt32 version, but without rounding.
			return ((powerPercentage - 1.0) * (doubleValueAtHundredPercent - doubleValueAtOnePercent) / 99.0) + doubleValueAtOnePercent;
		}

		public static double DoubleValueToPowerPercentage(double doubleValueToBeConverted, double doubleValueAtOnePercent, double doubleValueAtHundredPercent) {
			// There is no validation here. Values outside the endpoints extrapolate beyond 1–100,
			// and equal endpoints divide by zero.
			return ((doubleValueToBeConverted - doubleValueAtOnePercent) * 99.0 / (doubleValueAtHundredPercent - doubleValueAtOnePercent)) + 1.0;
		}
	}
}
