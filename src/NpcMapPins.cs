/*
 * Adds map pins for the regional trader shops and restyles them, with a trader pin recognised by
 * its Icon3 type plus a name starting with the trader name and bullet separator that
 * NpcMerchant.ShopName produces; Discover creates such pins and Style gives them a location icon
 * shown at double size.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValheimMarket
{
    static class NpcMapPins
    {
        const Minimap.PinType TraderPinType = Minimap.PinType.Icon3;

        internal static void Discover(Vector3 position, long shopOwner)
        {
            // Nothing is pinned without a minimap, a local player, or an owner id that matches one
            // of the merchant regions.
            if (!Minimap.instance || Player.m_localPlayer == null || NpcMerchant.ForOwner(shopOwner) == null)
                return;

            Minimap.instance.DiscoverLocation(
                position,
                TraderPinType,
                NpcMerchant.ShopName(shopOwner),
                false
            );
        }

        internal static void Style(Minimap map, Minimap.PinData pin)
        {
            // Other Icon3 pins are left untouched because they lack the shop-name prefix checked
            // next.
            if (pin == null || pin.m_type != TraderPinType || pin.m_name == null)
                return;

            if (!pin.m_name.StartsWith(NpcMerchant.Name + " • ", StringComparison.Ordinal))
                return;

            // Prefers the Black Forest vendor icon, then any location icon whose name contains
            // "Vendor" in any letter case; if neither has an icon the pin keeps its default look.
            var icon = map.m_locationIcons.FirstOrDefault(x => x.m_name == "Vendor_BlackForest").m_icon;
            if (icon == null)
                icon = map.m_locationIcons.FirstOrDefault(x => x.m_name != null && x.m_name.IndexOf("Vendor", StringComparison.OrdinalIgnoreCase) >= 0).m_icon;
            if (icon == null)
                return;

            pin.m_icon = icon;
            pin.m_doubleSize = true;
        }
    }
}
