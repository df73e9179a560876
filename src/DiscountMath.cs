/*
 * Picks the final-price share at random within the configured bounds, using the shared random
 * source. It then turns that share into the discount fraction passed to ValueDiscount.
 */
using System;

namespace OneGuaranteedHaggle
{
    internal static class DiscountMath
    {
        // Known vanilla lower bound: the shopkeeper always removes at least $5K.
        internal const int MinRemovedK = 5;

        /// <summary>
        /// Rounds the amount removed up to whole thousands, never below MinRemovedK. Value 20 at
        /// 40%: 20 × 0.6 = 12, giving (12 − 0.001) / 20 ≈ 0.59995. Value 8 at 50%: ceil(4) = 4 is
        /// raised to 5, giving 4.999 / 8 ≈ 0.6249. When the amount removed reaches the whole value,
        /// as with value 4 at any share, the fraction is 1.
        /// </summary>
        internal static float GetDiscountFraction(int currentValueThousands, int finalPricePercent)
        {
            if (currentValueThousands <= 0) return 0f;
            var percent = Math.Max(0, Math.Min(100, finalPricePercent));
            // Rounds up in whole numbers: a double product such as 25 × 0.56 = 14.000000000000002
            // would round up one thousand too many.
            var removed = Math.Max((currentValueThousands * (100 - percent) + 99) / 100, MinRemovedK);
            if (removed <= 0) return 0f;
            if (removed >= currentValueThousands) return 1f;
            // The 0.001 keeps value × fraction just under the whole number to be removed.
            return (removed - 0.001f) / currentValueThousands;
        }

        internal static int NextPricePercent()
        {
            var min = Math.Max(0, Math.Min(100, Plugin.FinalPricePercentMin.Value));
            var max = Math.Max(0, Math.Min(100, Plugin.FinalPricePercentMax.Value));
            if (min > max)
            {
                var swap = min;
                min = max;
                max = swap;
            }
            if (min == max) return min;
            // Next excludes its upper bound, so max + 1 lets max itself be picked; a 30-50 range
            // gives 21 possible values.
            return Patches.Rng.Next(min, max + 1);
        }
    }
}
