/*
 * Contract for the local feature database. It covers setup from an old schema version and closing
 * the connection. It offers per-theme queries for changed, deleted, list-view or area features,
 * along with inserts, updates, deletes, database size and stored list ordering. Area queries take
 * an optional SQL filter that defaults to an empty string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using OsmSharp.Math.Geo;

namespace IxveTix
{
    public interface IDBManager
    {
        bool Init(int dbVersionOld);
        Task CloseConnection();
        void ClearAllFeatures();
        void DeleteFeature(string serverId, string theme);
        void FillListOrder(List<Feature> list);
        List<Feature> GetChangedFeatures(string theme);
        long GetDbSize();
        List<Feature> GetDeletedFeatures(string theme);
        Feature GetFeatureById(string id);
        List<Feature> GetListViewFeatures(string theme, string sqlFilter);
        void InsertListOrder(string id);
        void InsertOrUpdateFeature(Feature f);
        void InsertOrUpdateFeatureList(List<Feature> list);
        void InsertOrUpdateFeatureList(List<Feature> list, bool overrideChanges);
        void saveOrder(List<Feature> list);
        List<Feature> SelectFeauresByRect(string theme, GeoCoordinateBox bbox, string sqlFilter = "");
        List<Feature> SelectFeauresByTheme(string theme);
        List<Feature> SelectFeauresByThemeAndData(string theme, string searchValue);
        void UpdateListOrder(string id, int index);
    }
}
