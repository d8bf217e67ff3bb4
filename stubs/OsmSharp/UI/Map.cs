// Stand-in for the old OsmSharp map library: only the members the app calls.
using OsmSharp.UI.Map.Layers;

namespace OsmSharp.UI.Map
{
    /// <summary>
    /// The layers a map view draws, bottom first. Workers change it while the UI thread reads it.
    /// </summary>
    public class Map
    {
        private readonly List<Layer> layers = new List<Layer>();

        public void AddLayer(Layer layer)
        {
            lock (layers)
                layers.Add(layer);
        }

        public void InsertLayer(int index, Layer layer)
        {
            lock (layers)
                layers.Insert(index, layer);
        }

        /// <summary>
        /// Removes the layer if the map holds it.
        /// </summary>
        public void RemoveLayer(Layer layer)
        {
            lock (layers)
                layers.Remove(layer);
        }

        public void Clear()
        {
            lock (layers)
                layers.Clear();
        }

        /// <summary>
        /// A copy of the layers as they are now, bottom first, for whatever draws the map.
        /// </summary>
        public IReadOnlyList<Layer> Layers
        {
            get
            {
                lock (layers)
                    return layers.ToArray();
            }
        }
    }
}
