/*
 * Carries a list of line identifiers and a theme name together.
 */
namespace IxveTix;

public class FixIntersectionsData
{
    public List<string> LineIds { get; set; }

    public string ThemeName { get; set; }
}
