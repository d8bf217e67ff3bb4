/*
 * Stores string settings by theme and name in an XML document that is read from a stream when the
 * object is built. The constructor picks a file name from the index and reads it through the
 * IFileSaveLoad service. Lookups and updates work only on the in-memory document under its root.
 * Nothing reaches storage until SaveValues rewrites the whole file. Each setting lives at
 * root/theme/name, with its text in a value attribute.
 */
using System.Xml.Linq;

namespace IxveTix;

public class UserValues
{
    private const string AttrValue = "value";

    private const string FileUserRepeatAttributesValues = "uservalues";
    private const string FileUserSavedAttributesValues = "userSavedValues";
    private readonly XDocument document;
    private readonly string fileName;

    /// <summary>
    /// Index -1 maps to uservalues and 0 to userSavedValues. An index n above 0 maps to
    /// userSavedValues_(n+1), so 2 gives userSavedValues_3.
    /// </summary>
    public UserValues(int index = -1)
    {
        fileName = index == -1 ? FileUserRepeatAttributesValues : FileUserSavedAttributesValues;

        if (index > 0)
        {
            fileName += $"_{index + 1}";
        }

        var file = DependencyService.Get<IFileSaveLoad>().OpenFile(fileName);

        // An empty stream cannot be parsed as XML, so a new document holding only a root element
        // is used.
        if (file.Length != 0)
        {
            document = XDocument.Load(file);
        }
        else
        {
            document = new XDocument(new XElement("root"));
        }
        
        file.Dispose();
    }

    public bool Contains(string theme)
    {
        return ((XElement)document.FirstNode).Element(theme) != null;
    }

    public bool Contains(string theme, string name)
    {
        var nodebytheme = ((XElement)document.FirstNode).Element(theme);

        return nodebytheme != null && nodebytheme.Element(name) != null;
    }

    /// <summary>
    /// Throws if the theme or name is missing, so callers check Contains(theme, name) first.
    /// </summary>
    public string GetValue(string theme, string name)
    {
        return ((XElement)document.FirstNode).Element(theme).Element(name).Attribute(AttrValue).Value;
    }

    /// <summary>
    /// Creates the theme and name elements as needed, and the change stays in memory until
    /// SaveValues.
    /// </summary>
    public void UpdateValue(string theme, string name, string value)
    {
        var nodebytheme = ((XElement)document.FirstNode).Element(theme);

        if (nodebytheme == null)
        {
            var themeElement = new XElement(theme);
            var nameElement = new XElement(name);
            nameElement.Add(new XAttribute(AttrValue, value));
            themeElement.Add(nameElement);
            document.Root.Add(themeElement);
        }
        else
        {
            if (nodebytheme.Element(name) == null)
            {
                var nameElement = new XElement(name);
                nameElement.Add(new XAttribute(AttrValue, value));
                nodebytheme.Add(nameElement);
            }
            else
            {
                nodebytheme.Element(name).Attribute(AttrValue).Value = value;
            }
        }
    }

    public void SaveValues()
    {
        var file = DependencyService.Get<IFileSaveLoad>().OpenFile(fileName);
        // Truncating first keeps leftover bytes from a longer earlier save from trailing the new
        // XML.
        file.SetLength(0);
        document.Save(file);
        file.Dispose();
    }
}
