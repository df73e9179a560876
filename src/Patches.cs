/*
 * Hooks two game methods for the host. A prefix on the shopkeeper's verdict method replaces the
 * vanilla outcome with the configured success roll while the effect is armed. A prefix and postfix
 * on ItemAttributes.ValueDiscount put in the configured price share, then disarm the effect once
 * the discount has really lowered the value. Non-public game members are looked up once by
 * reflection into static fields, and a missing one makes the patches step aside and let vanilla
 * code run.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OneGuaranteedHaggle
{
    internal static class Patches
    {
        /// <summary>
        /// Shared with DiscountMath.NextPricePercent, so the success roll and the price pick draw
        /// from one sequence.
        /// </summary>
        internal static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Resolved once when the type loads. Each field is null if the game lacks that member, and
        /// Validate reports which ones.
        /// </summary>
        private static readonly FieldInfo ItemReactObjectField = AccessTools.Field(typeof(ShopKeeper), "itemReactObject");
        private static readonly FieldInfo ItemValueField = AccessTools.Field(typeof(ItemAttributes), "value");
        private static readonly MethodInfo ItemTargetValidMethod = AccessTools.Method(typeof(ShopKeeper), "ItemTargetValid");
        private static readonly MethodInfo ItemDiscountTargetValidMethod = AccessTools.Method(
            typeof(ShopKeeper),
            "ItemDiscountTargetValid",
            new[] { typeof(PhysGrabObject) });
        private static readonly MethodInfo ItemShownSetMethod = AccessTools.Method(
            typeof(ShopKeeper),
            "ItemShownSet",
            new[] { typeof(PhysGrabObject), typeof(int), typeof(bool) });

        /// <summary>
        /// Checks every member and logs each missing one. Returns false if any is missing.
        /// </summary>
        internal static bool Validate()
        {
            var ok = true;
            if (ItemReactObjectField == null)
            {
                Plugin.Log.LogError("Could not find ShopKeeper.itemReactObject. The game may have been updated.");
                ok = false;
            }
            if (ItemValueField == null)
            {
                Plugin.Log.LogError("Could not find ItemAttributes.value. The game may have been updated.");
                ok = false;
            }
            if (ItemTargetValidMethod == null)
            {
                Plugin.Log.LogError("Could not find ShopKeeper.ItemTargetValid(). The game may have been updated.");
                ok = false;
            }
            if (ItemDiscountTargetValidMethod == null)
            {
                Plugin.Log.LogError("Could not find ShopKeeper.ItemDiscountTargetValid(PhysGrabObject). The game may have been updated.");
                ok = false;
            }
            if (ItemShownSetMethod == null)
            {
                Plugin.Log.LogError("Could not find ShopKeeper.ItemShownSet(PhysGrabObject, int, bool). The game may have been updated.");
                ok = false;
            }
            return ok;
        }

        [HarmonyPatch(typeof(ShopKeeper), "ItemVerdictPositiveGet")]
        [HarmonyPrefix]
        private static bool VerdictPrefix(ShopKeeper __instance, ref bool __result)
        {
            if (!Effect.Armed) return true;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;

            try
            {
                // ItemValueField is not used here, so only the four members this prefix needs are
                // checked.
                if (ItemReactObjectField == null || ItemTargetValidMethod == null ||
                    ItemDiscountTargetValidMethod == null || ItemShownSetMethod == null)
                {
                    return true;
                }

                var item = GetItem(__instance);
                if (item == null) return true;

                if (!CallBool(ItemTargetValidMethod, __instance, null))
                {
                    __result = false;
                    return false;
                }
                if (!CallBool(ItemDiscountTargetValidMethod, __instance, new object[] { item }))
                {
                    __result = false;
                    return false;
                }

                var success = RollSuccess();
                var itemReaction = ShopKeeperItemReaction.GetOrAdd(item.gameObject);
                // Records one more showing of the item on the shopkeeper before the verdict
                // returns, passing the inverse of the roll as the last argument.
                ItemShownSetMethod.Invoke(__instance, new object[] { item, itemReaction.TimesShownGet() + 1, !success });
                __result = success;
                if (success)
                {
                    // The effect stays armed. The next post-verdict ValueDiscount call consumes it.
                    Plugin.Log.LogInfo("Armed negotiation accepted; waiting for the discount to be applied.");
                }
                else
                {
                    Plugin.Log.LogInfo("Armed negotiation failed the configured success roll; effect stays armed.");
                }
                // Both outcomes skip the vanilla verdict, so the configured chance fully replaces
                // it.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Verdict patch failed, falling back to vanilla: " + e);
                return true;
            }
        }

        [HarmonyPatch(typeof(ItemAttributes), "ValueDiscount", new[] { typeof(float), typeof(int) })]
        [HarmonyPrefix]
        private static void DiscountPrefix(ItemAttributes __instance, ref float _discount, ref int _minimumValue, out bool __state)
        {
            __state = false;
            if (!Effect.Armed || !SemiFunc.IsMasterClientOrSingleplayer() || ItemValueField == null) return;

            var currentValueThousands = GetValue(__instance);
            // With a value of zero or less there is nothing to discount, so the call stays vanilla
            // and the effect stays armed.
            if (currentValueThousands <= 0) return;

            _minimumValue = 0;
            var pricePercent = DiscountMath.NextPricePercent();
            var fraction = DiscountMath.GetDiscountFraction(currentValueThousands, pricePercent);
            // Clamp01 holds the fraction within 0..1.
            _discount = Mathf.Clamp01(fraction);
            if (fraction <= 0f)
            {
                Plugin.Log.LogInfo(
                    $"Configured price {pricePercent}% produces no reduction at this value; effect stays armed.");
                return;
            }

            __state = true;
            Plugin.Log.LogInfo(
                $"Applying discount: ${currentValueThousands * 1000L} -> {pricePercent}% price, " +
                $"at least ${DiscountMath.MinRemovedK * 1000L} off (fraction {fraction:0.0000})");
        }

        [HarmonyPatch(typeof(ItemAttributes), "ValueDiscount", new[] { typeof(float), typeof(int) })]
        [HarmonyPostfix]
        private static void DiscountPostfix(ItemAttributes __instance, int __result, bool __state)
        {
            // Ignores calls the prefix did not change and discounts that returned zero or less.
            // This way the effect survives until one discount really lowers a price.
            if (!__state || __result <= 0) return;
            // The effect is consumed only by the real, applied discount.
            if (!Effect.Consume()) return;

            // Read after the game method has run, so the log shows the reduced value.
            var remainingValueThousands = GetValue(__instance);
            Hud.Toast(Lang.Applied);
            Plugin.Log.LogInfo($"Discount applied. Remaining item value: ${remainingValueThousands * 1000L}. Effect consumed.");
        }

        private static bool RollSuccess()
        {
            // Defaults to 100 before Awake binds the setting.
            var percent = Mathf.Clamp(Plugin.SuccessChance != null ? Plugin.SuccessChance.Value : 100, 0, 100);
            if (percent >= 100) return true;
            if (percent <= 0) return false;
            // Next(0, 100) returns 0..99, so a setting of 40 succeeds on 0..39, which is 40
            // chances in 100.
            return Rng.Next(0, 100) < percent;
        }

        private static PhysGrabObject GetItem(ShopKeeper keeper)
        {
            if (ItemReactObjectField == null) return null;
            return ItemReactObjectField.GetValue(keeper) as PhysGrabObject;
        }

        private static int GetValue(ItemAttributes item)
        {
            if (item == null || ItemValueField == null) return 0;
            var raw = ItemValueField.GetValue(item);
            return raw is int v ? v : 0;
        }

        /// <summary>
        /// A null method, a null result and a non-bool result all count as false. The verdict
        /// prefix treats false as an invalid target.
        /// </summary>
        private static bool CallBool(MethodInfo method, object instance, object[] args)
        {
            if (method == null) return false;
            var result = method.Invoke(instance, args);
            return result is bool b && b;
        }
    }
}
