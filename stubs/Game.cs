/*
 * Stand-in for the game's shop: the host check, a grabbable item with its value, the shopkeeper's
 * vanilla haggle verdict and the reaction it records on each item shown. The host switches between
 * single player or room host and a client in another's room.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class SemiFunc
{
    // Set by the host: true while the player is a client in another player's room.
    public static bool IsClient { get; set; }

    public static bool IsMasterClientOrSingleplayer() => !IsClient;
}

public class PhysGrabObject : MonoBehaviour
{
}

public class ItemAttributes : MonoBehaviour
{
    // In thousands of dollars.
    public int value;

    // Removes the discount share rounded up to whole thousands, at least _minimumValue and at most
    // the whole value, and returns the thousands removed. Not inlined, so it stays patchable.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int ValueDiscount(float _discount, int _minimumValue)
    {
        var removed = Math.Min(value, Math.Max((int)Math.Ceiling(value * _discount), _minimumValue));
        value -= removed;
        return removed;
    }
}

public class ShopKeeperItemReaction : MonoBehaviour
{
    public int timesShown;
    public bool refused;

    public static ShopKeeperItemReaction GetOrAdd(GameObject item) =>
        item.GetComponent<ShopKeeperItemReaction>() ?? item.AddComponent<ShopKeeperItemReaction>();

    public int TimesShownGet() => timesShown;
}

public class ShopKeeper : MonoBehaviour
{
    private static readonly System.Random Chance = new System.Random();

    // The item the player is showing, or null.
    public PhysGrabObject itemReactObject;

    public bool ItemTargetValid() => itemReactObject != null;

    public bool ItemDiscountTargetValid(PhysGrabObject item) =>
        item != null && item.gameObject.GetComponent<ItemAttributes>()?.value > 0;

    public void ItemShownSet(PhysGrabObject item, int timesShown, bool refused)
    {
        var reaction = ShopKeeperItemReaction.GetOrAdd(item.gameObject);
        reaction.timesShown = timesShown;
        reaction.refused = refused;
    }

    // Vanilla: a valid item with a value wins one time in three. Not inlined, so it stays patchable.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ItemVerdictPositiveGet()
    {
        if (!ItemTargetValid() || !ItemDiscountTargetValid(itemReactObject)) return false;
        var success = Chance.Next(3) == 0;
        ItemShownSet(itemReactObject, ShopKeeperItemReaction.GetOrAdd(itemReactObject.gameObject).TimesShownGet() + 1, !success);
        return success;
    }
}
