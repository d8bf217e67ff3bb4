using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IxveTix.Model;
using OsmSharp.Math.Geo;
using SQLite;

namespace IxveTix
{
    /// <summary>
    /// Features, the list view order and mails in the SQLite database of ISQLite. Sync writes from
    /// worker threads while pages read, so every call holds one lock on the connection.
    /// </summary>
    public class DBManager : IDBManager
    {
        /// <summary>
        /// Position of a feature in the list view.
        /// </summary>
        class ListOrder
        {
            [PrimaryKey]
            public string Id { get; set; }

            public int Index { get; set; }
        }

        static DBManager instance;
        static readonly object instanceLock = new object();

        readonly object dbLock = new object();
        readonly ISQLite sqlite;
        readonly SQLiteConnection connection;

        public static DBManager Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new DBManager();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Closes the connection; the next use of Instance opens a new one.
        /// </summary>
        public static void Close()
        {
            lock (instanceLock)
            {
                instance?.CloseConnection();
                instance = null;
            }
        }

        DBManager()
        {
            sqlite = DependencyService.Get<ISQLite>();
            connection = sqlite.GetConnection();
            // No version is stored with the database: Init treats every older file alike.
            Init(0);
        }

        /// <summary>
        /// Creates the tables. CreateTable also adds the columns an older file lacks, so no
        /// previous version needs more than that.
        /// </summary>
        public bool Init(int dbVersionOld)
        {
            lock (dbLock)
            {
                try
                {
                    connection.CreateTable<Feature>();
                    connection.CreateTable<ListOrder>();
                    connection.CreateTable<DbMail>();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public Task CloseConnection()
        {
            lock (dbLock)
            {
                connection.Close();
            }
            return Task.CompletedTask;
        }

        public void ClearAllFeatures()
        {
            lock (dbLock)
            {
                connection.DeleteAll<Feature>();
                connection.DeleteAll<ListOrder>();
                // Gives the freed pages back, so the size the settings show drops.
                connection.Execute("vacuum");
            }
        }

        public void DeleteFeature(string serverId, string theme)
        {
            string id = serverId + "+" + theme;
            lock (dbLock)
            {
                connection.Delete<Feature>(id);
                connection.Delete<ListOrder>(id);
            }
        }

        /// <summary>
        /// Gives the features that have no list position yet one at the end, in the order given.
        /// </summary>
        public void FillListOrder(List<Feature> list)
        {
            lock (dbLock)
            {
                foreach (var f in list)
                {
                    if (connection.Find<ListOrder>(f.Id) == null)
                    {
                        InsertListOrder(f.Id);
                    }
                }
            }
        }

        public List<Feature> GetChangedFeatures(string theme)
        {
            lock (dbLock)
            {
                return connection.Query<Feature>("select * from Feature where Theme = ? and Updated = 3", theme);
            }
        }

        public long GetDbSize()
        {
            return new FileInfo(sqlite.GetFilePath()).Length;
        }

        public List<Feature> GetDeletedFeatures(string theme)
        {
            lock (dbLock)
            {
                return connection.Query<Feature>("select * from Feature where Theme = ? and Updated = 2", theme);
            }
        }

        public Feature GetFeatureById(string id)
        {
            lock (dbLock)
            {
                return connection.Find<Feature>(id);
            }
        }

        /// <summary>
        /// Features of the theme in their list order; those without a position come last.
        /// </summary>
        public List<Feature> GetListViewFeatures(string theme, string sqlFilter)
        {
            lock (dbLock)
            {
                return connection.Query<Feature>("select Feature.* from Feature left join ListOrder on ListOrder.Id = Feature.Id where Feature.Theme = ? and Feature.Updated <> 2 " + sqlFilter + " order by ListOrder.\"Index\" is null, ListOrder.\"Index\"", theme);
            }
        }

        /// <summary>
        /// Puts the feature at the end of the list.
        /// </summary>
        public void InsertListOrder(string id)
        {
            lock (dbLock)
            {
                int index = connection.ExecuteScalar<int>("select ifnull(max(\"Index\"), -1) + 1 from ListOrder");
                connection.Insert(new ListOrder { Id = id, Index = index });
            }
        }

        public void InsertOrUpdateFeature(Feature f)
        {
            lock (dbLock)
            {
                connection.InsertOrReplace(f);
            }
        }

        public void InsertOrUpdateFeatureList(List<Feature> list)
        {
            InsertOrUpdateFeatureList(list, false);
        }

        /// <summary>
        /// Without overrideChanges a feature that is changed or deleted here and not yet sent keeps
        /// its local state.
        /// </summary>
        public void InsertOrUpdateFeatureList(List<Feature> list, bool overrideChanges)
        {
            lock (dbLock)
            {
                connection.RunInTransaction(() =>
                {
                    foreach (var f in list)
                    {
                        if (!overrideChanges && connection.ExecuteScalar<int>("select count(*) from Feature where Id = ? and Updated in (2, 3)", f.Id) > 0)
                        {
                            continue;
                        }
                        connection.InsertOrReplace(f);
                    }
                });
            }
        }

        /// <summary>
        /// Stores the list's order as the list view order.
        /// </summary>
        public void saveOrder(List<Feature> list)
        {
            lock (dbLock)
            {
                connection.RunInTransaction(() =>
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        connection.InsertOrReplace(new ListOrder { Id = list[i].Id, Index = i });
                    }
                });
            }
        }

        /// <summary>
        /// Features of the theme whose bounding box meets bbox; sqlFilter is appended to the
        /// where clause as given ("and (...)").
        /// </summary>
        public List<Feature> SelectFeauresByRect(string theme, GeoCoordinateBox bbox, string sqlFilter = "")
        {
            lock (dbLock)
            {
                return connection.Query<Feature>("select * from Feature where Theme = ? and Updated <> 2 and LatMax >= ? and LatMin <= ? and LonMax >= ? and LonMin <= ? " + sqlFilter,
                    theme, bbox.MinLat, bbox.MaxLat, bbox.MinLon, bbox.MaxLon);
            }
        }

        public List<Feature> SelectFeauresByTheme(string theme)
        {
            lock (dbLock)
            {
                return connection.Query<Feature>("select * from Feature where Theme = ? and Updated <> 2", theme);
            }
        }

        public List<Feature> SelectFeauresByThemeAndData(string theme, string searchValue)
        {
            lock (dbLock)
            {
                return connection.Query<Feature>("select * from Feature where Theme = ? and Updated <> 2 and Data like ?", theme, "%" + searchValue + "%");
            }
        }

        public void UpdateListOrder(string id, int index)
        {
            lock (dbLock)
            {
                connection.InsertOrReplace(new ListOrder { Id = id, Index = index });
            }
        }
    }
}
