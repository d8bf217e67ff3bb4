/*
 * Loads a grid of float corrections from a resource, then GetZ takes the grid node nearest a
 * longitude and latitude and subtracts its value from a given height. The single shared instance
 * holds the bounds, steps and table, so Init must succeed before GetZ changes its input.
 */
using IxveTix;

namespace IxveTix.Services.GeoLocation
{
    public class GeoHelper
    {
        double lat_Bmin;
        double lat_Bmax;
        double Lmin_lon;
        double Lmax_lon;
        double lat_delta;
        double lon_delta;
        int datum;
        int cstm;
        int mode = 0;
        float[, ] values;  // массив для хранения уклонений

        /// <summary>
        /// Устанавливаем конструктор
        /// </summary>
        private GeoHelper() { }
        /// <summary>
        /// Created on the first read of Instance and reused by every later read.
        /// </summary>
        private static GeoHelper _instance;

        /// <summary>
        /// Создаем экземпляр класса
        /// </summary>
        public static GeoHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GeoHelper();
                }
                return _instance;
            }
        }

        /// <summary>
        /// В случае успеха возвращаем True
        /// </summary>
        public bool Init()
        {
            try
            {
                // The header holds six doubles from offset 4 and three 16-bit integers at offsets
                // 52, 56 and 60. The float data starts at offset 64.
                byte[] bytes = GlobalStorage.LoadResource("dvr90g.dat");
                lat_Bmin = BitConverter.ToDouble(bytes, 4);
                lat_Bmax = BitConverter.ToDouble(bytes, 12);
                Lmin_lon = BitConverter.ToDouble(bytes, 20);
                Lmax_lon = BitConverter.ToDouble(bytes, 28);
                lat_delta = BitConverter.ToDouble(bytes, 36);
                lon_delta = BitConverter.ToDouble(bytes, 44);
                datum = BitConverter.ToInt16(bytes, 52);
                cstm = BitConverter.ToInt16(bytes, 56);
                mode = BitConverter.ToInt16(bytes, 60);
                int blockSize = 16; // шаблон короткого участка
                // The count includes both edges. The extra 0.1 absorbs rounding, so a span of 10
                // with step 0.5 gives 21.1, which truncates to 21 nodes.
                int sz_lines = (int)((lat_Bmax - lat_Bmin) / lat_delta + 1.1);
                int sz_rows = (int)((Lmax_lon - Lmin_lon) / lon_delta + 1.1);
                // Each stored line is padded up to a multiple of 16 values, so 37 columns are read
                // as 48.
                int valuesPerLine = (sz_rows + blockSize - 1) / blockSize * blockSize;
                values = new float[sz_lines, sz_rows];
                int index = 64;
                int lati = 0;
                int loni = 0;
                for (int i = 0; i < sz_lines; i++)
                {
                    loni = 0;
                    for (int j = 0; j < valuesPerLine; j++)
                    {
                        float value = BitConverter.ToSingle(bytes, index);
                        index += 4;
                        // Values above 100 are dropped without advancing the column. NaN passes
                        // this test and is stored.
                        if (!(value > 100))
                        {
                            values[lati, loni] = value;
                            loni++;
                        }
                    }
                    lati++;
                }
                return true;
            }
            catch
            {
                // Init returns false on any failure, such as a missing resource, a short buffer or
                // more kept values than columns.
                return false;
            }
        }


        ///<summary> 
        ///Возвращаем высоту с поправкой из ближайшего узла сетки
        ///</summary>
        public double GetZ(double lon, double lat, double dValue)
        {
           
            try
            {
                // Rows count down from the northern edge and columns east from the western edge.
                // The fraction is rounded to the nearest node.
                double lati = (lat_Bmax - lat) / lat_delta;
                double loni = (lon - Lmin_lon) / lon_delta;
                int row = (int)Math.Round(lati);
                int column = (int)Math.Round(loni);

                
                float dvr = values[row, column];
                return dValue - dvr;
            }
            catch
            {
             
            }
            // Reached when the table isn't loaded or the point falls outside the grid, so the
            // height stays uncorrected.
            return dValue;
        }


    }
}
