/*
 * Holds the single armed flag shared by the hotkey, the scene handler and both patches. Consume
 * clears the flag and reports whether it was set, so one arming pays for only one discount.
 */
namespace OneGuaranteedHaggle
{
    internal static class Effect
    {
        internal static bool Armed { get; private set; }

        internal static void Arm()
        {
            Armed = true;
        }

        internal static void Disarm()
        {
            Armed = false;
        }

        internal static bool Consume()
        {
            if (!Armed) return false;
            Armed = false;
            return true;
        }
    }
}
