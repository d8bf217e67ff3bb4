/*
 * Parses a configuration XML string once and answers queries against the root element's MapThemes,
 * DataCapture, Tools, ListView, userdata and Pictures children. The constructor parses, runs
 * MakeFixes to reselect a GDropBox theme, then caches the Tools list, while the other lookups
 * reread the live XDocument on each call. BuildSqlFilter turns a theme's SQL attribute into LIKE
 * clauses over a Data column and caches the result in a static dictionary that all instances share
 * until CleanSqlFilterDictionary runs. ReloadColorDictionary builds the symbol maps that GetColor
 * uses to pick a CSymbol for a POI, and it must run before the three attribute map properties are
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using OsmSharp.UI.Map.Styles;

namespace IxveTix
{
    public class Configuration
    {
        /// <summary>
        /// The root is taken throughout as (XElement)document.FirstNode, so the XML must begin with
        /// the root element rather than a comment or processing instruction.
        /// </summary>
        private XDocument document;

        /// <summary>
        /// Maps a theme name to the AttrName values its Symbol entries use, in first-seen order,
        /// and GetColor tries them in that order. It stays null until ReloadColorDictionary runs.
        /// </summary>
        private Dictionary<string, List<string>> cThemeAttrMap;
        /// <summary>
        /// Holds exact value matches keyed 'Theme-AttrName-AttrValue'.
        /// </summary>
        private Dictionary<string, CSymbol> cAttrSymbolMap;
        /// <summary>
        /// Holds date-relative symbols, used when AttrValue contains 'today', keyed
        /// 'AttrName-AttrValue' without the theme name.
        /// </summary>
        private Dictionary<string, CSymbol> cAttrCalcSymbolMap;

        /// <summary>
        /// Filled once in the constructor, so later changes to the XML through GetRoot do not
        /// refresh it.
        /// </summary>
        public List<string> Tools { get; private set; } = new List<string>();

        /// <summary>
        /// Because this is static, cached filters are keyed only by theme name and shared by every
        /// Configuration instance. A new configuration keeps getting the old filters until
        /// CleanSqlFilterDictionary is called.
        /// </summary>
        private static Dictionary<string, string> sqlFilterDictionary = new Dictionary<string, string>();

        /// <summary>
        /// Maps a theme name to its symbol that has no AttrName. It starts empty here, so
        /// GetColor's fallback and CThemeDefaultMap work before any reload.
        /// </summary>
        private Dictionary<string, CSymbol> cThemeDefaultMap = new Dictionary<string, CSymbol>();

        public Configuration(string xml)
        {
            document = XDocument.Parse(xml);

            // Runs before any query reads the document and before GetTools.
            MakeFixes();

            Tools = GetTools();
        }

        /// <summary>
        /// When a display-only GDropBox theme is selected, clears Selected on each such theme and
        /// selects the first GDropBox theme whose ThemeUsage is missing or not 'display'. Example:
        /// A(display, Selected=1) and B(no ThemeUsage, Selected=0) end as A=0, B=1. Every theme
        /// needs a Type attribute, and each GDropBox theme needs a Selected attribute.
        /// </summary>
        private void MakeFixes()
        {
            bool fixApplied = false;
            XElement mapThemes = ((XElement)document.FirstNode).Element("MapThemes");
            IEnumerable<XElement> selected = mapThemes.Elements().Where(t => t.Attribute("Type").Value == "GDropBox" && t.Attribute("Selected").Value == "1" && t.Attribute("ThemeUsage")?.Value == "display");
            if(selected.Any())
            {
                fixApplied = true;
                foreach (XElement mapTheme in selected)
                {
                    mapTheme.Attribute("Selected").Value = "0";
                }

                XElement gDropThemeVisible =  mapThemes.Elements().FirstOrDefault(t => t.Attribute("Type").Value == "GDropBox" && t.Attribute("ThemeUsage")?.Value != "display");
                if(gDropThemeVisible != null)
                {
                    // Because this is the first non-display GDropBox theme,
                    // GetGDropBoxThemeSelected, which skips display themes, will return it.
                    gDropThemeVisible.Attribute("Selected").Value = "1";
                }
            }

            if(fixApplied)
            {
                // GlobalStorage.Config is assigned here only when a fix changed the document.
                GlobalStorage.Config = this;
            }
        }

        public string GetXmlStr()
        {
            return document.ToString();
        }

        /// <summary>
        /// True when the root has no code attribute or its value is '0'; any other value, including
        /// an empty one, gives false.
        /// </summary>
        public bool IsLoginCodeOk
        {
            get
            {
                XAttribute codeXml = ((XElement)document.FirstNode).Attribute("code");
                if (codeXml == null)
                {
                    return true;
                }
                else if (codeXml.Value == "0")
                {
                    return true;
                }

                return false;
            }
        }

        public string LoginCode
        {
            get
            {
                // Returns an empty string when the root has no code attribute.
                XAttribute codeXml = ((XElement)document.FirstNode).Attribute("code");
                if (codeXml != null)
                {
                    return codeXml.Value;
                }

                return "";
            }
        }

        public bool IsInAppLicence
        {
            get
            {
                // Requires a userdata element and is true only when license is exactly 'app'.
                XAttribute licenceXml = GetUserData().Attribute("license");
                if (licenceXml != null && licenceXml.Value == "app")
                {
                    return true;
                }

                return false;
            }
        }

        public bool IsSelectedThemeIsFrontPage
        {
            get
            {
                // Reads through GlobalStorage.Config rather than this instance, so it answers for
                // whichever configuration is stored there. It requires a selected non-display
                // GDropBox theme and a DataCapture entry for it.
                string selectedGDropTheme = GlobalStorage.Config.GetGDropBoxThemeSelected().Attribute("Name").Value;
                XAttribute useAsFrontPageForm = GlobalStorage.Config.GetDataCaptureAttributes(selectedGDropTheme).Attribute("useAsFrontPageForm");

                if(useAsFrontPageForm != null && useAsFrontPageForm.Value == "1")
                {
                    return true;
                }

                return false;
            }
        }

        public bool IsAnyThemeAsFrontPageForm
        {
            get
            {
                // Rescans all GDropBox themes and their DataCapture entries on each call.
                return GetThemesAsFrontPageForm().Count != 0;
            }
        }

        /// <summary>
        /// A theme without a DataCapture entry is skipped; any other failure is swallowed and
        /// returns the themes found up to that point.
        /// </summary>
        public List<string> GetThemesAsFrontPageForm()
        {
            List<string> gDropBoxThemesWithFrontPage = new List<string>();
            try
            {
                XElement mapThemes = ((XElement)document.FirstNode).Element("MapThemes");
                IEnumerable<XElement> mapThemesElements = mapThemes.Elements();
                foreach (XElement mapTheme in mapThemesElements)
                {
                    if (mapTheme.Attribute("Type").Value == "GDropBox")
                    {
                        string gDropBoxTheme = mapTheme.Attribute("Name").Value;
                        XAttribute gDropTheFrontPageForm = GetDataCaptureAttributes(gDropBoxTheme)?.Attribute("useAsFrontPageForm");
                        if (gDropTheFrontPageForm != null && gDropTheFrontPageForm.Value == "1")
                        {
                            gDropBoxThemesWithFrontPage.Add(gDropBoxTheme);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return gDropBoxThemesWithFrontPage;
        }

        public XElement GetUserData()
        {
            return ((XElement)document.FirstNode).Element("userdata");
        }

        /// <summary>
        /// Matches Name exactly (ordinal, case-sensitive) across all theme types and returns the
        /// first match. Every theme needs a Name attribute.
        /// </summary>
        public XElement GetElementByThemeName(string themeName)
        {
            XElement mapThemesElements = ((XElement)document.FirstNode).Element("MapThemes");
            IEnumerable<XElement> themes = mapThemesElements.Elements();
            foreach (XElement mapTheme in themes)
            {
                if (mapTheme.Attribute("Name").Value.Equals(themeName))
                {
                    return mapTheme;
                }
            }

            return null;
        }

        public List<XElement> GetBgMapThemes()
        {
            List<XElement> bgMapThemes = new List<XElement>();
            XElement mapThemesElements = ((XElement)document.FirstNode).Element("MapThemes");
            IEnumerable<XElement> themes = mapThemesElements.Elements();
            foreach (XElement mapTheme in themes)
            {
                // Background themes are all themes whose Type is not GDropBox.
                if (mapTheme.Attribute("Type").Value != "GDropBox")
                {
                    bgMapThemes.Add(mapTheme);
                }
            }

            return bgMapThemes;
        }

        /// <summary>
        /// Background selection is marked by Visible='1', whereas GDropBox themes use Selected.
        /// Returns the first match in document order, or null.
        /// </summary>
        public XElement GetBgMapThemeSelected()
        {
            List<XElement> bgMapThemes = GetBgMapThemes();
            foreach (XElement bgMapTheme in bgMapThemes)
            {
                if (bgMapTheme.Attribute("Visible").Value == "1")
                {
                    return bgMapTheme;
                }
            }

            return null;
        }

        /// <summary>
        /// When onlyVisible is set, keeps GDropBox themes whose Visible is '1', and then each
        /// GDropBox theme needs a Visible attribute.
        /// </summary>
        public List<XElement> GetGDropBoxThemes(bool onlyVisible)
        {
            List<XElement> gDropBoxThemes = new List<XElement>();
            XElement mapThemesElements = ((XElement)document.FirstNode).Element("MapThemes");
            IEnumerable<XElement> themes = mapThemesElements.Elements();
            foreach (XElement mapTheme in themes)
            {
                if (mapTheme.Attribute("Type").Value == "GDropBox")
                {
                    if (onlyVisible)
                    {
                        if (mapTheme.Attribute("Visible").Value == "1")
                        {
                            gDropBoxThemes.Add(mapTheme);
                        }
                    }
                    else
                    {
                        gDropBoxThemes.Add(mapTheme);
                    }
                }
            }

            return gDropBoxThemes;
        }

        /// <summary>
        /// Returns the first GDropBox theme with Selected='1' whose ThemeUsage is missing or not
        /// 'display', so display themes are passed over even when selected.
        /// </summary>
        public XElement GetGDropBoxThemeSelected()
        {
            XElement mapThemesElements = ((XElement)document.FirstNode).Element("MapThemes");
            IEnumerable<XElement> mapThemes = mapThemesElements.Elements();
            foreach (XElement mapTheme in mapThemes)
            {
                if (mapTheme.Attribute("Type").Value == "GDropBox" && mapTheme.Attribute("Selected").Value == "1")
                {
                    if(mapTheme?.Attribute("ThemeUsage")?.Value != "display")
                        return mapTheme;
                }
            }

            return null;
        }

        public XElement GetGDropBoxThemeByName(string name)
        {
            XElement mapThemes = ((XElement)document.FirstNode).Element("MapThemes");
            IEnumerable<XElement> themes = mapThemes.Elements();
            foreach (XElement mapTheme in themes)
            {
                if (mapTheme.Attribute("Type").Value == "GDropBox" && mapTheme.Attribute("Name").Value.Equals(name))
                {
                    return mapTheme;
                }
            }

            return null;
        }

        public bool IsThemeHasAlert(string name)
        {
            // False when no GDropBox theme has that name; the name lookup runs twice.
            return GetGDropBoxThemeByName(name) != null && GetGDropBoxThemeByName(name).Element("Alert") != null;
        }

        /// <summary>
        /// Returns the first visible GDropBox theme that has an Alert child element, or null.
        /// </summary>
        public XElement GetGDropBoxThemeVisibleWithAlarm()
        {
            XElement mapThemes = ((XElement)document.FirstNode).Element("MapThemes");
            IEnumerable<XElement> themes = mapThemes.Elements();
            foreach (XElement mapTheme in themes)
            {
                if (mapTheme.Attribute("Type").Value == "GDropBox" && mapTheme.Attribute("Visible").Value == "1" && mapTheme.Element("Alert") != null)
                {
                    return mapTheme;
                }
            }

            return null;
        }

        /// <summary>
        /// Collects the text of each child of Tools, and an absent Tools element yields an empty
        /// list.
        /// </summary>
        private List<string> GetTools()
        {
            List<string> tools = new List<string>();
            XElement toolElements = ((XElement)document.FirstNode).Element("Tools");
            if (toolElements != null)
            {
                IEnumerable<XElement> toolsParsed = toolElements.Elements();
                foreach (XElement toolParsed in toolsParsed)
                {
                    tools.Add(toolParsed.Value);
                }
            }

            return tools;
        }

        public bool AllowRouteGuide
        {
            get
            {
                // Rereads the XML on each call and, unlike GetTools, needs the Tools element to
                // exist. It matches a child whose text is exactly 'AllowRouteGuide'.
                XElement toolElements = ((XElement)document.FirstNode).Element("Tools");
                IEnumerable<XElement> toolsParsed = toolElements.Elements();
                foreach (XElement toolParsed in toolsParsed)
                {
                    if (toolParsed.Value.Equals("AllowRouteGuide"))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the first DataCapture child whose Theme matches exactly, or null. Requires a
        /// DataCapture element and a Theme attribute on every entry.
        /// </summary>
        public XElement GetDataCaptureAttributes(string themeName)
        {
            XElement dataCaptureElements = ((XElement)document.FirstNode).Element("DataCapture");
            IEnumerable<XElement> dataCaptureEntries = dataCaptureElements.Elements();
            foreach (XElement dataCaptureEntry in dataCaptureEntries)
            {
                if (dataCaptureEntry.Attribute("Theme").Value.Equals(themeName))
                {
                    return dataCaptureEntry;
                }
            }
            return null;
        }

        /// <summary>
        /// Only Type='GDropBox' and ThemeUsage='tracking' decide the match, and Visible is not
        /// checked. Returns the first such name, or null.
        /// </summary>
        public string GetThemeVisibleWithTracking()
        {
            XElement mapThemeXml = ((XElement)document.FirstNode).Element("MapThemes");

            string themeName = null;
            foreach (XElement theme in mapThemeXml.Elements())
            {
                if (theme.Attribute("Type").Value == "GDropBox" && theme.Attribute("ThemeUsage") != null && theme.Attribute("ThemeUsage").Value == "tracking")
                {
                    themeName = theme.Attribute("Name").Value;
                    break;
                }
            }

            return themeName;
        }

        /// <summary>
        /// True only when ListView exists with all of line1, line2 and line3, which
        /// GetListViewAtributes reads without checks.
        /// </summary>
        public bool IsListViewExist()
        {
            if (((XElement)document.FirstNode).Element("ListView") != null)
            {
                XAttribute attrLine1 = ((XElement)document.FirstNode).Element("ListView").Attribute("line1");
                XAttribute attrLine2 = ((XElement)document.FirstNode).Element("ListView").Attribute("line2");
                XAttribute attrLine3 = ((XElement)document.FirstNode).Element("ListView").Attribute("line3");

                if (attrLine1 != null && attrLine2 != null && attrLine3 != null)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Any missing ListView element or Theme attribute is caught and reported as null.
        /// </summary>
        public string GetListViewTheme()
        {
            try
            {
                return ((XElement)document.FirstNode).Element("ListView").Attribute("Theme").Value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Splits each of line1 to line3 on single spaces and replaces any token holding '[' and
        /// ']' with the text between the first '[' and the first ']'; other tokens are kept.
        /// Example: 'No: [Number] m' gives ['No:', 'Number', 'm']. Needs the three attributes that
        /// IsListViewExist checks.
        /// </summary>
        public string[][] GetListViewAtributes()
        {
            string[][] tabstringweblabel = new string[3][];
            string[] strweblabelline = {
                ((XElement)document.FirstNode).Element("ListView").Attribute("line1").Value,
                ((XElement)document.FirstNode).Element("ListView").Attribute("line2").Value,
                ((XElement)document.FirstNode).Element("ListView").Attribute("line3").Value
            };
            for (int i = 0; i < strweblabelline.Length; i++)
            {
                // Tokens are read from this split and written into a separate array made by a
                // second split of the same line.
                string[] stringweblabel = strweblabelline[i].Split(' ');
                tabstringweblabel[i] = strweblabelline[i].Split(' ');
                for (int j = 0; j < stringweblabel.Length; j++)
                {
                    string fullattribute = stringweblabel[j];
                    int findbeginattribute = stringweblabel[j].IndexOf("[");
                    // A token with '[' but no ']' is kept unchanged.
                    if (findbeginattribute >= 0)
                    {
                        int findendattribute = fullattribute.IndexOf("]");
                        if (findendattribute >= 0)
                        {
                            fullattribute = fullattribute.Substring(findbeginattribute + 1, findendattribute - findbeginattribute - 1);
                        }
                    }

                    tabstringweblabel[i][j] = fullattribute;
                }
            }
            return tabstringweblabel;
        }

        public XElement GetListview()
        {
            return ((XElement)document.FirstNode).Element("ListView");
        }

        public void CleanSqlFilterDictionary()
        {
            // Because the cache is static, this clears the filters for every instance.
            sqlFilterDictionary = new Dictionary<string, string>();
        }

        /// <summary>
        /// Builds an 'and (...)' fragment that matches XML text in a Data column. The SQL is split
        /// on 'OR', each part on 'AND', and each atom gives its [name] and the quoted values in its
        /// parentheses. IN atoms become OR-joined LIKE tests and NOT IN atoms become AND-joined NOT
        /// LIKE tests. Example: "[Status] IN ('A','B')" gives "and ((( Data like
        /// '%A&lt;/Status&gt;%' or Data like '%B&lt;/Status&gt;%')) )".
        /// </summary>
        public string BuildSqlFilter(string themeName)
        {
            try
            {
                // A cache hit returns at once, including the cached empty string for themes with
                // no SQL.
                if(sqlFilterDictionary.ContainsKey(themeName))
                {
                    return sqlFilterDictionary[themeName];
                }

                XElement elementByTheme = GetElementByThemeName(themeName);
                // An unknown theme name leaves elementByTheme null; the exception this causes is
                // caught below and returns an empty string without caching it.
                if(elementByTheme.Attribute("SQL") == null || String.IsNullOrEmpty(elementByTheme.Attribute("SQL").Value))
                {
                    sqlFilterDictionary[themeName] = String.Empty;
                    return String.Empty;
                }

                string sqlValue = elementByTheme.Attribute("SQL").Value;
                // Strips literal CDATA markers kept inside the attribute text.
                sqlValue = sqlValue.Replace("<![CDATA[", "").Replace("]]>", "").Trim();

                StringBuilder sqlFilter = new StringBuilder();

                string[] filters = null;
                // Splitting is on the uppercase text 'OR' wherever it occurs, into at most 10
                // parts, with the last part keeping any remainder.
                if (sqlValue.Contains("OR"))
                    filters = sqlValue.Split(new string[] { "OR" }, 10, StringSplitOptions.RemoveEmptyEntries);
                else
                    filters = new string[] { sqlValue };

                sqlFilter.Append("and (");

                foreach (string sqlValuePart in filters)
                {
                    string filterAtom = sqlValuePart.Trim();
                    // A part wrapped as '(...)' loses its first and last characters.
                    if(filterAtom.StartsWith("("))
                    {
                        filterAtom = filterAtom.Substring(1,filterAtom.Length - 2);
                    }

                    sqlFilter.Append("(");
                    string[] atoms = filterAtom.Split(new string[] { "AND" }, 10, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string atom in atoms)
                    {
                        string attributeName = null;

                        bool isIn = false;
                        // The element name is the text between the first '[' and the first ']'.
                        attributeName = atom.Substring(atom.IndexOf("[") + 1, atom.IndexOf("]") - atom.IndexOf("[") - 1);

                        // Values are the text between the first '(' and the last ')', split on
                        // commas and single quotes, so "('A','B')" gives A and B.
                        string[] attributesValue = atom.Substring(atom.IndexOf("(") + 1, atom.LastIndexOf(")") - atom.IndexOf("(") - 1).Split(",'".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                        // Any atom that does not contain 'not in' (case-insensitive) is treated as
                        // IN.
                        isIn = !atom.ToLower().Contains("not in");

                        sqlFilter.Append("(");
                        foreach (string attributeValue in attributesValue)
                        {
                            // The pattern '%value</name>%' matches Data text where the value sits
                            // directly before the closing tag of that element.
                            sqlFilter.Append(String.Format(" Data {0} '%{1}</{2}>%' ", isIn ? "like" : "not like", attributeValue, attributeName.Replace("'", "''")));
                            sqlFilter.Append(isIn ? "or" : "and");
                        }
                        // Drops the last joiner, which is either 'or' with the space before it or
                        // 'and', three characters in both cases.
                        sqlFilter.Length -= 3;
                        sqlFilter.Append(")");
                        sqlFilter.Append("and");
                    }
                    // Drops the 'and' after the last atom.
                    sqlFilter.Length -= 3;
                    sqlFilter.Append(") or ");
                }
                // Removes 'or ' from the last ') or ', leaving ') ' before the closing
                // parenthesis.
                sqlFilter.Length -= 3;
                sqlFilter.Append(")");

                // Only successful builds reach the cache; failures return an empty string and are
                // tried again on the next call.
                sqlFilterDictionary[themeName] = sqlFilter.ToString();
                return sqlFilter.ToString();
            }
            catch(Exception)
            {
            }

            return String.Empty;
        }

        public XElement GetRoot()
        {
            return (XElement)document.FirstNode;
        }

        public XElement GetPicturesNode()
        {
            return ((XElement)document.FirstNode).Element("Pictures");
        }

        /// <summary>
        /// Returns the first field, across all DataCapture entries, whose SearchColumn is '1', as
        /// (Theme, field Name), or null.
        /// </summary>
        public Tuple<string, string> GetSearchColumn()
        {
            IEnumerable<XElement> dataCaptureElements = ((XElement)document.FirstNode).Element("DataCapture").Elements();
            foreach (XElement dataCapElem in dataCaptureElements)
            {
                string theme = dataCapElem.Attribute("Theme").Value;

                IEnumerable<XElement> fieldElements = dataCapElem.Elements();
                foreach (XElement fieldElement in fieldElements)
                {
                    if(fieldElement.Attribute("SearchColumn")?.Value == "1")
                    {
                        string searchColumn = fieldElement.Attribute("Name").Value;
                        return new Tuple<string, string>(theme, searchColumn);
                    }
                }
            }

            return null;
        }

        public Dictionary<string, List<string>> CThemeAttrMap
        {
            get
            {
                // Returns a shallow copy, so the dictionary is new but the lists are the stored
                // ones. Throws ArgumentNullException before ReloadColorDictionary has run.
                return new Dictionary<string, List<string>>(cThemeAttrMap);
            }
        }

        public Dictionary<string, CSymbol> CThemeDefaultMap
        {
            get
            {
                // Returns a shallow copy that is available before any reload, since the field
                // starts empty.
                return new Dictionary<string, CSymbol>(cThemeDefaultMap);
            }
        }

        public Dictionary<string, CSymbol> CAttrSymbolMap
        {
            get
            {
                // Returns a shallow copy whose CSymbol objects are the stored instances. Throws
                // ArgumentNullException before any reload.
                return new Dictionary<string, CSymbol>(cAttrSymbolMap);
            }
        }

        public Dictionary<string, CSymbol> CAttrCalcSymbolMap
        {
            get
            {
                // Returns a shallow copy whose CSymbol objects are the stored instances. Throws
                // ArgumentNullException before any reload.
                return new Dictionary<string, CSymbol>(cAttrCalcSymbolMap);
            }
        }

        /// <summary>
        /// Rebuilds all four maps from every GDropBox theme, visible or not. Symbols with AttrName
        /// go to the calculated map when AttrValue contains 'today' and to the exact map otherwise,
        /// and symbols without AttrName become the theme default. Repeated keys keep the last
        /// Symbol read.
        /// </summary>
        public void ReloadColorDictionary()
        {
            cThemeAttrMap = new Dictionary<string, List<string>>();
            cThemeDefaultMap = new Dictionary<string, CSymbol>();
            cAttrSymbolMap = new Dictionary<string, CSymbol>();
            cAttrCalcSymbolMap = new Dictionary<string, CSymbol>();

            IEnumerable<XElement> parsedThemes = GetGDropBoxThemes(false);

            foreach (XElement parsedTheme in parsedThemes)
            {
                string themeName = parsedTheme.Attribute("Name").Value;
                List<string> listOfAttributes = new List<string>();

                // The theme's first child node must be an element, and its Symbol children hold
                // the styles.
                if (parsedTheme.FirstNode != null)
                {
                    IEnumerable<XElement> colorsFound = ((XElement)parsedTheme.FirstNode).Elements("Symbol");
                    foreach (XElement color in colorsFound)
                    {
                        // Defaults are a black stroke, a fill equal to the stroke, fill alpha 120
                        // and width 1, which replaces CSymbol's own default of 2.
                        string stringColor = color.Attribute("Color") != null ? color.Attribute("Color").Value : "0,0,0";
                        string stringColorFill = color.Attribute("FillColor") != null ? color.Attribute("FillColor").Value : stringColor;
                        string transparency = color.Attribute("Transparency") != null ? color.Attribute("Transparency").Value : "120";
                        string width = color.Attribute("Width") != null ? color.Attribute("Width").Value : "1";
                        string dashArray = color.Attribute("dashArray")?.Value;
                        string symbolValue = color.Attribute("Symbol")?.Value;

                        CSymbol symbol = new CSymbol();
                        // The stroke is always opaque, and only the fill takes Transparency.
                        symbol.Color = ParseColor(stringColor, "255");
                        symbol.FillColor = ParseColor(stringColorFill, transparency);
                        // A non-integer Width throws and ends the reload with the maps partly
                        // filled.
                        symbol.Width = Int32.Parse(width);
                        if (!String.IsNullOrEmpty(symbolValue))
                        {
                            if (symbol.ExtraStyle == null)
                                symbol.ExtraStyle = new ExtraStyleData();

                            if (symbolValue.Contains("."))
                            {
                                symbol.ExtraStyle.PointIconName = symbolValue;
                            }
                            else
                            {
                                if (!symbolValue.StartsWith("u"))
                                    symbolValue = "u" + symbolValue;

                                symbol.ExtraStyle.PointSymbol = Regex.Unescape("\\" + symbolValue);
                            }
                        }

                        // '4,2' gives StrokeLength 4 and SpaceLength 2, and unparsable parts
                        // become 0. At least two comma-separated parts are required.
                        if (!String.IsNullOrEmpty(dashArray))
                        {
                            string[] dash = dashArray.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            int lineLength = 0;
                            int spaceLength = 0;
                            Int32.TryParse(dash[0], out lineLength);
                            Int32.TryParse(dash[1], out spaceLength);

                            if (symbol.ExtraStyle == null)
                                symbol.ExtraStyle = new ExtraStyleData();
                            symbol.ExtraStyle.DashStyle = new DashStyle { StrokeLength = lineLength, SpaceLength = spaceLength };
                        }

                        if (color.Attribute("AttrName") != null)
                        {
                            // AttrValue is required whenever AttrName is present.
                            string symbolAttributeName = color.Attribute("AttrName").Value;
                            string symbollAttributeValue = color.Attribute("AttrValue").Value;
                            if (!listOfAttributes.Contains(symbolAttributeName))
                            {
                                listOfAttributes.Add(symbolAttributeName);
                            }

                            // Calculated keys omit the theme name, so the same AttrName and
                            // AttrValue in two themes share one entry, and the later theme wins.
                            if (symbollAttributeValue.Contains("today"))
                                this.cAttrCalcSymbolMap[symbolAttributeName + "-" + symbollAttributeValue] = symbol;
                            else
                                this.cAttrSymbolMap[themeName + "-" + symbolAttributeName + "-" + symbollAttributeValue] = symbol;
                        }
                        else
                        {
                            this.cThemeDefaultMap[themeName] = symbol;
                        }
                    }
                }

                // Every GDropBox theme gets an entry, possibly empty, so GetColor's ContainsKey
                // check passes for any known theme.
                this.cThemeAttrMap[themeName] = listOfAttributes;
            }
        }

        /// <summary>
        /// Packs the bytes [alpha, R, G, B] through BitConverter, so the layout follows machine
        /// byte order. On little-endian, '255,0,0' with alpha '255' gives 0x0000FFFF. Alpha wraps
        /// above 255 in the default unchecked context (300 becomes 44), while channels above 255
        /// throw.
        /// </summary>
        private static int ParseColor(string value, string transparency)
        {
            string[] rgb = value.Split(',');
            return BitConverter.ToInt32(new byte[] { (byte)Int32.Parse(transparency), Byte.Parse(rgb[0]), Byte.Parse(rgb[1]), Byte.Parse(rgb[2]) }, 0);
        }

        /// <summary>
        /// Picks a symbol for a POI whose first child node holds its attribute elements. For each
        /// attribute name recorded for the theme, an exact 'Theme-Attr-Value' match wins, and
        /// otherwise a date rule may apply. If nothing matches, the theme default is returned, then
        /// a fresh CSymbol. Matched symbols are returned as clones.
        /// </summary>
        public CSymbol GetColor(XElement poi, string themeName)
        {
            XElement poiData = (XElement)poi.FirstNode;
            if (cThemeAttrMap != null && cThemeAttrMap.ContainsKey(themeName))
            {
                foreach (string symbolAttributeName in cThemeAttrMap[themeName])
                {
                    if (poiData.Element(symbolAttributeName) != null)
                    {
                        string valueOfSymbolAttribute = poiData.Element(symbolAttributeName).Value;
                        string keyCAttrSymbolMap = themeName + "-" + symbolAttributeName + "-" + valueOfSymbolAttribute;
                        if (cAttrSymbolMap.ContainsKey(keyCAttrSymbolMap))
                        {
                            return cAttrSymbolMap[keyCAttrSymbolMap].Clone();
                        }

                        else if (!String.IsNullOrEmpty(valueOfSymbolAttribute) && cAttrCalcSymbolMap.Keys.Count != 0)
                        {
                            // Only the first key yielded by the calculated map's enumerator is
                            // examined, and only if it starts with the current attribute name.
                            Dictionary<string, CSymbol>.KeyCollection.Enumerator keysCalc = this.cAttrCalcSymbolMap.Keys.GetEnumerator();
                            keysCalc.MoveNext();
                            string calcAttr = keysCalc.Current;
                            if (calcAttr.StartsWith(symbolAttributeName))
                            {
                                #region Pobieranie int-a w []
                                // From a key such as 'Deadline-0= today-[Days]', this yields
                                // 'Days', the POI element that holds the day offset.
                                string attrCalc = calcAttr.Substring(calcAttr.IndexOf("[") + 1);
                                attrCalc = attrCalc.Substring(0, attrCalc.Length - 1);
                                #endregion

                                if (poiData.Element(attrCalc) != null)
                                {
                                    int parsedValue = 0;
                                    // An unparsable offset becomes 0, and an unparsable date
                                    // becomes DateTime.MinValue, which lands in the '-1' case for
                                    // any cutoff later than that.
                                    Int32.TryParse(poiData.Element(attrCalc).Value, out parsedValue);
                                    DateTime dataInPoi = DateTime.MinValue;
                                    DateTime.TryParse(valueOfSymbolAttribute, out dataInPoi);
                                    DateTime poiDate = dataInPoi.Date;
                                    DateTime currentDate = DateTime.Today.AddDays(-parsedValue);
                                    string pairKey = symbolAttributeName + "-";

                                    // With offset 3, a POI date three days before today gives '0',
                                    // an earlier date gives '-1' and a later one gives '1'. The
                                    // key is then rebuilt in the same form as 'Deadline-0=
                                    // today-[Days]'.
                                    if (poiDate == currentDate)
                                    {
                                        pairKey += "0";
                                    }
                                    else if (poiDate < currentDate)
                                    {
                                        pairKey += "-1";
                                    }
                                    else
                                    {
                                        pairKey += "1";
                                    }

                                    pairKey = pairKey + "= today-[" + attrCalc + "]";

                                    // A miss here moves on to the next attribute name.
                                    if (cAttrCalcSymbolMap.ContainsKey(pairKey))
                                    {
                                        return cAttrCalcSymbolMap[pairKey].Clone();
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (cThemeDefaultMap != null && cThemeDefaultMap.ContainsKey(themeName))
            {
                // The default is returned without Clone, so it is the stored instance, shared with
                // later calls.
                return cThemeDefaultMap[themeName];
            }

            // Returned for unknown themes or before any reload: width 2, icon scale 1 and colours
            // of 0.
            return new CSymbol();
        }
    }
}
