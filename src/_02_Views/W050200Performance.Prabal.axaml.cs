/*
 * Scores one stock row for ranked selection. PrabalEngine.Calculate runs four independent banded
 * scorers on a TopMover and adds their results. The scorers cover the size of the day's move, how
 * close Ltp is to the day's extreme in that direction, the NearWkh or NearWkl value, and the size
 * of the 30-day move. The sum is then scaled by a multiplier chosen from the sector rank. The
 * scorers share no state, and the result keeps each part alongside the final score.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SkiaSharp;
using System;
using System.Text.Json;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050200Performance : UserControl
{
    
    /// <summary>
    /// Represents a single stock working mover row used by PRABAL Pick engine.
    /// </summary>
    private sealed class TopMover
    {
        public string Symbol { get; init; } = "";
        public decimal Ltp { get; init; }
        public decimal PChange { get; init; }
        public long Volume { get; init; }
        public decimal DayHigh { get; init; }
        public decimal DayLow { get; init; }
        public decimal PreviousClose { get; init; }
        public decimal YearHigh { get; init; }
        public decimal YearLow { get; init; }
        public decimal NearWkh { get; init; }
        public decimal NearWkl { get; init; }
        public decimal PerChange30D { get; init; }

        /// <summary>
        /// Unlike the init-only fields, Prabal has a setter, so a score can be stored on the row
        /// after it is built.
        /// </summary>
        public int Prabal { get; set; }
    }
    
    /// <summary>
    /// Represents detailed score breakdown for one stock inside PRABAL algorithm.
    /// </summary>
    private sealed class PrabalResult
    {
        public int Score { get; init; }
        public int Momentum { get; init; }
        public int Intraday { get; init; }
        public int Trend { get; init; }
        public int Monthly { get; init; }
        public decimal Conviction { get; init; }
    }

    /// <summary>
    /// PRABAL Alpha Pick Engine
    /// Produces a score between 0 and 100 for ranked stock selection
    /// </summary>
    private static class PrabalEngine
    {
        /// <summary>
        /// The component maxima are 30, 25, 20 and 15, so raw tops out at 90, and the final score
        /// tops out at 99 with the 1.10 multiplier.
        /// </summary>
        public static PrabalResult Calculate(TopMover stock, int sectorRank)
        {
            int momentum = CalculateMomentum(stock);
            int intraday = CalculateIntraday(stock);
            int trend = CalculateTrend(stock);
            int monthly = CalculateMonthly(stock);
            decimal conviction = CalculateConviction(sectorRank);

            int raw = momentum + intraday + trend + monthly;

            // Math.Round on a decimal rounds midpoints to the even integer: raw 55 at rank 1 gives
            // 60.5, which becomes 60, while raw 75 at 0.98 gives 73.5, which becomes 74.
            int finalScore = (int)Math.Round(raw * conviction);

            return new PrabalResult
            {
                Momentum = momentum,
                Intraday = intraday,
                Trend = trend,
                Monthly = monthly,
                Conviction = conviction,
                Score = finalScore
            };
        }

        /// <summary>
        /// 30 points
        /// </summary>
        private static int CalculateMomentum(TopMover stock)
        {
            // The absolute value makes a fall score the same as an equal rise; for example, -2.7
            // lands in the 2.50 band and earns 21, and an unchanged price earns 0.
            decimal change = Math.Abs(stock.PChange);

            if (change >= 5.00m) return 30;
            if (change >= 4.00m) return 27;
            if (change >= 3.00m) return 24;
            if (change >= 2.50m) return 21;
            if (change >= 2.00m) return 18;
            if (change >= 1.50m) return 15;
            if (change >= 1.00m) return 12;
            if (change >= 0.50m) return 8;
            if (change > 0.00m) return 4;

            return 0;
        }

        /// <summary>
        /// 25 points
        /// Closer to day high/low gets higher score
        /// </summary>
        private static int CalculateIntraday(TopMover stock)
        {
            decimal distance;

            // A zero change counts as a gain, so it is measured against the day high.
            if (stock.PChange >= 0)
            {
                // Guards the division below against a zero day high; a missing high scores 0
                // instead of throwing.
                if (stock.DayHigh <= 0)
                    return 0;

                // This is the percentage still left before the day high: a high of 200 with Ltp
                // 199 gives 0.5, which scores 19.
                distance = ((stock.DayHigh - stock.Ltp) / stock.DayHigh) * 100m;
            }
            else
            {
                if (stock.DayLow <= 0)
                    return 0;

                // For a fall, this measures how far Ltp sits above the day low, so a price at the
                // low scores best.
                distance = ((stock.Ltp - stock.DayLow) / stock.DayLow) * 100m;
            }

            // A negative distance, where Ltp is past the recorded extreme, also falls in the top
            // band; anything over 2 scores 0.
            if (distance <= 0.10m) return 25;
            if (distance <= 0.25m) return 22;
            if (distance <= 0.50m) return 19;
            if (distance <= 1.00m) return 15;
            if (distance <= 1.50m) return 10;
            if (distance <= 2.00m) return 6;

            return 0;
        }

        /// <summary>
        /// 20 points
        /// Uses 52W trend continuation
        /// </summary>
        private static int CalculateTrend(TopMover stock)
        {
            // Smaller values score higher, and no absolute value is taken, so any value at or
            // below 1, including a negative one, earns the full 20.
            decimal proximity = stock.PChange >= 0 ? stock.NearWkh : stock.NearWkl;

            if (proximity <= 1m) return 20;
            if (proximity <= 2m) return 18;
            if (proximity <= 5m) return 15;
            if (proximity <= 10m) return 10;
            if (proximity <= 20m) return 5;

            return 0;
        }

        /// <summary>
        /// 15 points
        /// Monthly trend alignment
        /// </summary>
        private static int CalculateMonthly(TopMover stock)
        {
            // Direction is ignored here too: a 30-day change of -12 scores 9, the same as +12.
            decimal monthly = Math.Abs(stock.PerChange30D);

            if (monthly >= 30m) return 15;
            if (monthly >= 20m) return 13;
            if (monthly >= 15m) return 11;
            if (monthly >= 10m) return 9;
            if (monthly >= 5m) return 6;
            if (monthly >= 2m) return 3;

            return 0;
        }

        /// <summary>
        /// Strongest sectors get highest multiplier
        /// </summary>
        private static decimal CalculateConviction(int sectorRank)
        {
            if (sectorRank == 1)
                return 1.10m; // Top sector

            if (sectorRank == 2)
                return 1.08m;

            if (sectorRank == 3)
                return 1.06m;

            // Ranks 4 to 6 share 1.04; a rank of 0 or below also lands here, since it fails the
            // three equality checks above.
            if (sectorRank <= 6)
                return 1.04m;

            if (sectorRank <= 10)
                return 1.02m;

            if (sectorRank <= 15)
                return 1.00m;

            // Ranks 16 to 18 trim the score by two percent, and every rank above 18 falls through
            // to 0.95.
            if (sectorRank <= 18)
                return 0.98m;

            return 0.95m; // Weakest sectors
        }
    }
}
