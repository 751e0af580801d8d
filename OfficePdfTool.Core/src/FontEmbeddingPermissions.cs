/*
 * Decides whether a font may be embedded from its OS/2 version and fsType flags, returning an
 * allowed flag with a reason; the checks run in order and the first match decides.
 */
namespace OfficePdfTool.Core;

public static class FontEmbeddingPermissions
{
    public static FontEmbeddingPermission Evaluate(ushort os2Version, ushort fsType)
    {
        // fsType bit layout per Microsoft OS/2 table: bit 1 restricted license, bit 2 preview & print,
        // bit 3 editable embed, bit 8 no subsetting, bit 9 bitmap-only.
        if (os2Version > 5)
            return new(false, "Unknown OS/2 version; embedding permission cannot be established.");
        // This check comes before the others, so a value with other bits also set, such as 0x0006,
        // is refused here.
        if ((fsType & (1 << 1)) != 0)
            return new(false, "Restricted License embedding prohibits embedding.");
        if ((fsType & (1 << 9)) != 0)
            return new(false, "Bitmap-only embedding prohibits outline embedding.");
        // Any bit outside 1, 2, 3, 8 and 9 refuses embedding, for example bit 0.
        if ((fsType & ~((1 << 1) | (1 << 2) | (1 << 3) | (1 << 8) | (1 << 9))) != 0)
            return new(false, "Reserved fsType bits are set; embedding permission is uncertain.");
        var usageBits = fsType & ((1 << 1) | (1 << 2) | (1 << 3));
        // Passes only when no usage bit or exactly one of bits 2 and 3 is set; both together
        // (0x000C) reach the conflict return. Bit 8 only changes the message: 0x0108 is allowed as
        // editable without subsetting.
        if (usageBits is 0 or ((1 << 2)) or ((1 << 3)))
            return (fsType & (1 << 2)) != 0
                ? new(false, "Preview & Print requires read-only documents; this writer does not enforce that restriction.")
                : new(true, ((fsType & (1 << 3)) != 0 ? "Editable embedding permitted" : "Installable embedding permitted") + 
                    ((fsType & (1 << 8)) != 0 ? "; no subsetting: complete font required." : "; complete font permitted."));
        return new(false, "Conflicting fsType usage bits; ambiguous permissions are not accepted.");
    }
}
