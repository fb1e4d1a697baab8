/*
 * Supplies the fixed product description and UI entry used when registering with Crucible: product
 * id, display name, version numbers, the HostOptional multiplayer policy and a "Mischief" string.
 */
using System;
using ZalraRia.Cyribex.Crucible;

namespace Wayfarer.Core;

public static class CyribexIntegration
{
    public static ProductMetadata Metadata()
    {
        return new ProductMetadata(
            "com.cyribex.wayfarer",
            "Wayfarer",
            new Version("0.5.13"),
            new Version(0, 1),
            new Version(0, 1),
            MultiplayerPolicy.HostOptional,
            "Mischief");
    }

    public static UiDescriptor Ui()
    {
        return new UiDescriptor("Wayfarer", "Cyribex", "M");
    }
}
