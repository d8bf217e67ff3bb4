/*
 * Shared font family names and hex colour values that controls read directly, as BorderedEditor
 * does with FontFamily; the fields are static and not readonly.
 */
namespace IxveTix.Helpers;

public static class UIConst
{
    public static string FontFamily = "HelveticaNeueLTStd-Lt";

    public static string FontFamilyBold = "HelveticaNeueLTStd-Bd";

    public static Color BlackColor = Color.FromHex("181818");

    public static Color ActiveColor = Color.FromHex("EE6105");

    public static Color InActiveColor = Color.FromHex("292929");

    public static Color GreyColor = Color.FromHex("747474");

    public static Color LightGreyColor = Color.FromHex("D1D1D1");

    public static Color LightColor = Color.FromHex("ECECEC");
}
