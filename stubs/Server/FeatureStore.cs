// Stand-in for the remote feature service (wsgdbox.asmx, getimg.ashx): a small feature store kept in
// memory, seeded from the data folder, so what one sync uploads another downloads.
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Server;

public class FeatureStore
{
    class StoredFeature
    {
        public string Theme;
        public string Id;
        public XElement Data;
        public DateTime Changed;
    }

    const double EarthRadius = 6378137;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    readonly object sync = new object();
    // Kept in upload order: downloads, paging and MaxRec follow it.
    readonly List<StoredFeature> features = new List<StoredFeature>();
    readonly List<(string Theme, string Id, DateTime Time)> deleted = new List<(string, string, DateTime)>();
    readonly Dictionary<string, List<byte[]>> images = new Dictionary<string, List<byte[]>>();

    /// <summary>
    /// Reads "theme;id;feature XML" lines ('#' starts a comment line). The seeded features were
    /// changed a day before the start, as data that was on the server before.
    /// </summary>
    public void Seed(string file)
    {
        if (!File.Exists(file))
            return;
        foreach (var line in File.ReadAllLines(file).Where(l => l.Length > 0 && !l.StartsWith("#")))
        {
            var parts = line.Split(';', 3);
            Save(parts[0], parts[1], parts[2]);
        }
        lock (sync)
            features.ForEach(f => f.Changed = f.Changed.AddDays(-1));
    }

    /// <summary>
    /// Stores the feature as uploaded; the server keeps its own Created, Last_Edited and
    /// PictureCount elements in it.
    /// </summary>
    public void Save(string theme, string id, string featureXml)
    {
        var data = XElement.Parse(featureXml);
        var now = DateTime.UtcNow;
        lock (sync)
        {
            var old = features.FirstOrDefault(f => f.Id == id);
            features.Remove(old);
            deleted.RemoveAll(d => d.Id == id);
            data.SetElementValue("Created", old?.Data.Element("Created")?.Value ?? now.ToString("yyyy-MM-ddTHH:mm:ss"));
            data.SetElementValue("Last_Edited", now.ToString("yyyy-MM-ddTHH:mm:ss"));
            if (images.TryGetValue(id, out var list))
                data.SetElementValue("PictureCount", list.Count.ToString());
            features.Add(new StoredFeature { Theme = theme, Id = id, Data = data, Changed = now });
        }
    }

    public bool Delete(string theme, string id)
    {
        lock (sync)
        {
            if (features.RemoveAll(f => f.Theme == theme && f.Id == id) == 0)
                return false;
            deleted.Add((theme, id, DateTime.UtcNow));
            images.Remove(id);
            return true;
        }
    }

    /// <summary>
    /// The TXTCSV download: one "id;feature XML" line per feature of the theme changed since
    /// the date, inside the box unless it is all zero; a page of pageSize when pageSize is above
    /// 0, at most maxRec lines when maxRec is above 0.
    /// </summary>
    public string Download(string theme, double minX, double minY, double maxX, double maxY, DateTime since, int maxRec, int pageSize, int page)
    {
        bool allBox = minX == 0 && minY == 0 && maxX == 0 && maxY == 0;
        lock (sync)
        {
            var found = features.Where(f => f.Theme == theme && f.Changed >= since
                && (allBox || Intersects(Coordinates(f.Data), minX, minY, maxX, maxY)));
            if (pageSize > 0)
                found = found.Skip(page * pageSize).Take(pageSize);
            if (maxRec > 0)
                found = found.Take(maxRec);
            return string.Join("\n", found.Select(f => f.Id + ";" + OneLine(f.Data)));
        }
    }

    public string DeletedSince(string theme, DateTime since)
    {
        lock (sync)
            return string.Join(";", deleted.Where(d => d.Theme == theme && d.Time >= since).Select(d => d.Id));
    }

    /// <summary>
    /// A null image removes picture num (later ones move down); otherwise it is put at num.
    /// The feature's PictureCount follows and its change time moves, so the next sync brings it.
    /// False when the theme holds no such feature.
    /// </summary>
    public bool SaveImage(string theme, string id, int num, byte[] image)
    {
        lock (sync)
        {
            var feature = features.FirstOrDefault(f => f.Theme == theme && f.Id == id);
            if (feature == null)
                return false;
            if (!images.TryGetValue(id, out var list))
                images[id] = list = new List<byte[]>();
            if (image == null)
            {
                if (num < list.Count)
                    list.RemoveAt(num);
            }
            else if (num < list.Count)
                list[num] = image;
            else
                list.Add(image);

            feature.Data.SetElementValue("PictureCount", list.Count.ToString());
            feature.Changed = DateTime.UtcNow;
            return true;
        }
    }

    public byte[] GetImage(string id, int num)
    {
        lock (sync)
            return images.TryGetValue(id, out var list) && num >= 0 && num < list.Count ? list[num] : null;
    }

    public bool Exists(string theme, string id)
    {
        lock (sync)
            return features.Any(f => f.Theme == theme && f.Id == id);
    }

    /// <summary>
    /// The status-bar text for a position: how many stored features lie within 100 m.
    /// </summary>
    public string PositionStatus(double lat, double lon)
    {
        int near;
        lock (sync)
            near = features.Count(f => Coordinates(f.Data).SelectMany(c => c).Any(p => Distance(p[0], p[1], lat, lon) <= 100));
        return string.Format(Inv, "{0:0.00000} {1:0.00000}: {2} features within 100 m", lat, lon, near);
    }

    /// <summary>
    /// Joins the given lines of a theme in their order: where the end of one crosses the start
    /// of the next, both are cut at the crossing point.
    /// </summary>
    public int FixIntersections(string theme, IList<string> ids)
    {
        int fixedCount = 0;
        lock (sync)
        {
            var lines = ids.Select(id => features.FirstOrDefault(f => f.Theme == theme && f.Id == id)).ToList();
            for (int k = 0; k + 1 < lines.Count; k++)
            {
                var a = lines[k]?.Data.Descendants().FirstOrDefault(e => e.Name.LocalName == "posList");
                var b = lines[k + 1]?.Data.Descendants().FirstOrDefault(e => e.Name.LocalName == "posList");
                if (a == null || b == null)
                    continue;
                int dim = Dimension(a);
                var pa = ReadPositions(a.Value, dim);
                var pb = ReadPositions(b.Value, dim);
                if (!CutAtCrossing(pa, pb))
                    continue;
                a.Value = WritePositions(pa);
                b.Value = WritePositions(pb);
                lines[k].Changed = lines[k + 1].Changed = DateTime.UtcNow;
                fixedCount++;
            }
        }
        return fixedCount;
    }

    /// <summary>
    /// Values the server computes from a GML geometry: area (m2), length (m), x and y (centre
    /// longitude and latitude). Unknown codes and an empty geometry give nothing.
    /// </summary>
    public static Dictionary<string, string> Calculate(string geometry, IEnumerable<string> codes)
    {
        var result = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(geometry))
            return result;
        var geo = XElement.Parse(geometry);
        var parts = Coordinates(geo);
        var all = parts.SelectMany(p => p).ToList();
        foreach (var code in codes)
        {
            switch (code.ToLower())
            {
                case "area":
                    result[code] = Area(geo).ToString("0.00", Inv);
                    break;
                case "length":
                    result[code] = parts.Sum(Length).ToString("0.00", Inv);
                    break;
                case "x":
                    result[code] = ((all.Min(p => p[1]) + all.Max(p => p[1])) / 2).ToString("0.000000", Inv);
                    break;
                case "y":
                    result[code] = ((all.Min(p => p[0]) + all.Max(p => p[0])) / 2).ToString("0.000000", Inv);
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// The element on one line: no formatting, line breaks inside values written as entities
    /// (CDATA sections as plain text, so every line break left is in a text value).
    /// </summary>
    static string OneLine(XElement e)
    {
        var copy = new XElement(e);
        foreach (var cdata in copy.DescendantNodes().OfType<XCData>().ToList())
            cdata.ReplaceWith(new XText(cdata.Value));
        var sb = new StringBuilder();
        var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false, NewLineHandling = NewLineHandling.Entitize };
        using (var w = XmlWriter.Create(sb, settings))
            copy.Save(w);
        return sb.Replace("\n", "&#xA;").ToString();
    }

    // Every pos/posList of the geometry as a list of [lat, lon(, z)] positions (GML axis order
    // of EPSG:4326, as the app writes it).
    static List<List<double[]>> Coordinates(XElement geo)
    {
        return geo.DescendantsAndSelf().Where(e => e.Name.LocalName == "pos" || e.Name.LocalName == "posList")
            .Select(e => ReadPositions(e.Value, Dimension(e))).ToList();
    }

    static int Dimension(XElement pos)
    {
        var attr = pos.AncestorsAndSelf().Select(e => e.Attribute("srsDimension")).FirstOrDefault(a => a != null);
        return attr?.Value == "3" ? 3 : 2;
    }

    static List<double[]> ReadPositions(string text, int dim)
    {
        var values = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, Inv)).ToArray();
        return Enumerable.Range(0, values.Length / dim).Select(i => values.Skip(i * dim).Take(dim).ToArray()).ToList();
    }

    static string WritePositions(List<double[]> positions)
    {
        return string.Join(" ", positions.SelectMany(p => p).Select(v => v.ToString("0.#########", Inv)));
    }

    static bool Intersects(List<List<double[]>> parts, double minLon, double minLat, double maxLon, double maxLat)
    {
        var all = parts.SelectMany(p => p).ToList();
        return all.Count > 0 && all.Min(p => p[0]) <= maxLat && all.Max(p => p[0]) >= minLat
            && all.Min(p => p[1]) <= maxLon && all.Max(p => p[1]) >= minLon;
    }

    static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = Rad(lat2 - lat1), dLon = Rad(lon2 - lon1);
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * EarthRadius * Math.Asin(Math.Sqrt(h));
    }

    static double Length(List<double[]> line)
    {
        double length = 0;
        for (int i = 1; i < line.Count; i++)
            length += Distance(line[i - 1][0], line[i - 1][1], line[i][0], line[i][1]);
        return length;
    }

    // Polygon area on the sphere: exterior rings minus interior rings.
    static double Area(XElement geo)
    {
        double area = 0;
        foreach (var ring in geo.DescendantsAndSelf().Where(e => e.Name.LocalName == "exterior" || e.Name.LocalName == "interior"))
        {
            var pos = ring.Descendants().First(e => e.Name.LocalName == "posList");
            var p = ReadPositions(pos.Value, Dimension(pos));
            double sum = 0;
            for (int i = 0; i + 1 < p.Count; i++)
                sum += Rad(p[i + 1][1] - p[i][1]) * (2 + Math.Sin(Rad(p[i][0])) + Math.Sin(Rad(p[i + 1][0])));
            area += (ring.Name.LocalName == "exterior" ? 1 : -1) * Math.Abs(sum * EarthRadius * EarthRadius / 2);
        }
        return area;
    }

    static double Rad(double deg) => deg * Math.PI / 180;

    // Looks for the last segment of a that crosses a segment of b (the earliest one); cuts a
    // after it and b before it, both ending / starting at the crossing point.
    static bool CutAtCrossing(List<double[]> a, List<double[]> b)
    {
        for (int i = a.Count - 2; i >= 0; i--)
        {
            for (int j = 0; j + 1 < b.Count; j++)
            {
                var p = Crossing(a[i], a[i + 1], b[j], b[j + 1]);
                if (p == null)
                    continue;
                a.RemoveRange(i + 1, a.Count - i - 1);
                a.Add(p);
                b.RemoveRange(0, j + 1);
                b.Insert(0, p);
                return true;
            }
        }
        return false;
    }

    static double[] Crossing(double[] p1, double[] p2, double[] q1, double[] q2)
    {
        double d = (p2[1] - p1[1]) * (q2[0] - q1[0]) - (p2[0] - p1[0]) * (q2[1] - q1[1]);
        if (d == 0)
            return null;
        double t = ((q1[1] - p1[1]) * (q2[0] - q1[0]) - (q1[0] - p1[0]) * (q2[1] - q1[1])) / d;
        double u = ((q1[1] - p1[1]) * (p2[0] - p1[0]) - (q1[0] - p1[0]) * (p2[1] - p1[1])) / d;
        if (t <= 0 || t >= 1 || u <= 0 || u >= 1)
            return null;
        return p1.Select((v, k) => v + t * (p2[k] - v)).ToArray();
    }
}
