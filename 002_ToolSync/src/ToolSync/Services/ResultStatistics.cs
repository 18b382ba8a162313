/*
 * Summarizes a set of tightening results by final torque: count, mean, min, max, population
 * standard deviation, and Cp and Cpk at 3 and 6 sigma against limits of ±5% around the preset
 * target. CalculateStatistics copies the FinalTorque values into a list, works out the mean and
 * deviation, then passes both to the private helpers. A target is used only when every result
 * shares one PresetTargetTorque; otherwise both limits are 0. The display properties turn NaN
 * values into "Unavailable" text for the UI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ToolSync.Models;

namespace ToolSync.Services
{
    public class ResultStatistics
    {
        public int NumberOfResults { get; set; }
        public double MeanFinalTorque { get; set; }
        public ushort MinFinalTorque { get; set; }
        public ushort MaxFinalTorque { get; set; }
        public double StandardDeviation { get; set; }

        // Expose raw data for advanced calculations
        public int? TargetTorque { get; set; }
        public double UpperLimit { get; set; }
        public double LowerLimit { get; set; }
        public double Cp3Sigma { get; set; }
        public double Cpk3Sigma { get; set; }
        public double Cp6Sigma { get; set; }
        public double Cpk6Sigma { get; set; }
        public int ResultsAboveUpperLimit { get; set; }
        public int ResultsBelowLowerLimit { get; set; }
        public double PercentageOutOfRange { get; set; }

        // Properties for display only
        public string MeanFinalTorqueDisplay => double.IsNaN(MeanFinalTorque) ? "Unavailable" : MeanFinalTorque.ToString();
        public string MinFinalTorqueDisplay => double.IsNaN(MinFinalTorque) ? "Unavailable" : MinFinalTorque.ToString();
        public string MaxFinalTorqueDisplay => double.IsNaN(MaxFinalTorque) ? "Unavailable" : MaxFinalTorque.ToString();
        public string StandardDeviationDisplay => double.IsNaN(StandardDeviation) ? "Unavailable" : StandardDeviation.ToString();
        public string Cp3SigmaDisplay => double.IsNaN(Cp3Sigma) ? "Unavailable" : Cp3Sigma.ToString();
        public string Cpk3SigmaDisplay => double.IsNaN(Cpk3Sigma) ? "Unavailable" : Cpk3Sigma.ToString();
        public string Cp6SigmaDisplay => double.IsNaN(Cp6Sigma) ? "Unavailable" : Cp6Sigma.ToString();
        public string Cpk6SigmaDisplay => double.IsNaN(Cpk6Sigma) ? "Unavailable" : Cpk6Sigma.ToString();
        public string PercentageOutOfRangeDisplay => double.IsNaN(PercentageOutOfRange) ? "Unavailable" : PercentageOutOfRange.ToString();

        /// <summary>
        /// Precondition: results must not be empty, since finalTorques.Min() throws on an empty
        /// list.
        /// </summary>
        public static ResultStatistics CalculateStatistics(ObservableCollection<Result> results)
        {
            List<ushort> finalTorques = results.Select(r => r.FinalTorque).ToList();

            // Calculate basic statistics
            double mean = 0;
            foreach (ushort value in finalTorques)
            {
                mean += value;
            }
            mean /= finalTorques.Count;

            ushort min = finalTorques.Min();
            ushort max = finalTorques.Max();
            double stddev = CalculateStandardDeviation(finalTorques);

            // A distinct count of 1 means every result used the same target. Example: targets {50,
            // 50, 50} give 50, while {50, 60} give null.
            int? targetTorque = results.Select(r => r.PresetTargetTorque).Distinct().Count() == 1
                    ? results.First().PresetTargetTorque
                    : null;

            // Example: target 50 gives an upper limit of 52.5 and a lower limit of 47.5. With no
            // single target both limits are 0, so every positive torque counts as above the upper
            // limit.
            double upperLimit = targetTorque.HasValue ? targetTorque.Value * 1.05 : 0;
            double lowerLimit = targetTorque.HasValue ? targetTorque.Value * 0.95 : 0;

            // Calculate process capability metrics
            double cp3Sigma = CalculateCp(finalTorques, mean, stddev, upperLimit, lowerLimit, 3);
            // Cp and Cpk each change only in the divisor between 3 and 6 sigma, so the 6-sigma
            // values are exactly half the 3-sigma ones.
            double cpk3Sigma = CalculateCpk(finalTorques, mean, stddev, upperLimit, lowerLimit, 3);
            double cp6Sigma = CalculateCp(finalTorques, mean, stddev, upperLimit, lowerLimit, 6);
            double cpk6Sigma = CalculateCpk(finalTorques, mean, stddev, upperLimit, lowerLimit, 6);

            // Count results outside the target range and calculate percentage
            int resultsAboveLimit = finalTorques.Count(t => t > upperLimit);
            int resultsBelowLimit = finalTorques.Count(t => t < lowerLimit);
            // Example: 2 above and 1 below out of 20 gives 3 / 20 * 100 = 15. The cast to double
            // stops the division from truncating to 0.
            double percentageOutOfRange = ((resultsAboveLimit + resultsBelowLimit) / (double)finalTorques.Count) * 100;

            // Return the calculated statistics
            return new ResultStatistics
            {
                NumberOfResults = results.Count,
                MeanFinalTorque = mean,
                MinFinalTorque = min,
                MaxFinalTorque = max,
                StandardDeviation = stddev,
                TargetTorque = targetTorque,
                UpperLimit = upperLimit,
                LowerLimit = lowerLimit,
                Cp3Sigma = cp3Sigma,
                Cpk3Sigma = cpk3Sigma,
                Cp6Sigma = cp6Sigma,
                Cpk6Sigma = cpk6Sigma,
                ResultsAboveUpperLimit = resultsAboveLimit,
                ResultsBelowLowerLimit = resultsBelowLimit,
                PercentageOutOfRange = percentageOutOfRange
            };
        }

        /// <summary>
        /// Population standard deviation (divides by n, not n - 1); it recomputes the mean itself.
        /// Example: torques 10, 12 and 14 give mean 12, squared differences 4, 0 and 4, sum 8, 8 /
        /// 3 ≈ 2.667, and root ≈ 1.633.
        /// </summary>
        private static double CalculateStandardDeviation(List<ushort> values)
        {
            double average = 0;
            foreach (ushort value in values)
            {
                average += value;
            }
            average /= values.Count;

            double sum = values.Sum(v => Math.Pow(v - average, 2)); // Sum of squared differences from the mean
            return Math.Sqrt(sum / values.Count); // Variance divided by count, then square root for std deviation
        }

        private static double CalculateCp(List<ushort> values, double mean, double stddev, double upperLimit, double lowerLimit, int sigma)
        {
            // Deviation is zero when all torques are equal, which includes a single result; the
            // NaN then displays as "Unavailable".
            if (stddev == 0) return double.NaN; // Avoid division by zero

            // Uses the width of the limits around the target. Example: limits 52.5 and 47.5,
            // stddev 1 and sigma 3 give 5 / 3 ≈ 1.667.
            return (upperLimit - lowerLimit) / (sigma * stddev); // Simplified Cp calculation
        }


        private static double CalculateCpk(List<ushort> values, double mean, double stddev, double upperLimit, double lowerLimit, int sigma)
        {
            if (stddev == 0) return double.NaN; // Avoid division by zero

            double cpkUpper = (upperLimit - mean) / (sigma * stddev);
            double cpkLower = (mean - lowerLimit) / (sigma * stddev);

            // A negative side means the mean lies outside that limit, and NaN is returned instead
            // of a negative index. With no single target the upper limit is 0, so any positive
            // mean gives NaN here.
            if (cpkUpper < 0 || cpkLower < 0) return double.NaN;
            
            // Example: mean 50, limits 52.5 and 47.5, stddev 0.5 and sigma 3 give 2.5 / 1.5 ≈
            // 1.667 on both sides, so the result is 1.667.
            return Math.Min(cpkUpper, cpkLower); // Simplified Cpk calculatio
        }
    }
}
